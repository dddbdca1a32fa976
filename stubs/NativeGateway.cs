// Stand-in for the native gateway (NativeGateway, BunchManager) and for the native module behind
// "NearbyMessagesBunch", which stands for the platform's nearby-messages service. Published
// messages are files in a folder that every running device shares, named by NEARBY_MESSAGES_DIR
// (default nearby-messages under the temp folder); a subscriber queues one event for each message
// that comes or goes there.
using System;
using System.Collections.Generic;
using System.IO;

public static class BunchManager
{
    internal static Dictionary<string, Func<string, Dictionary<string, object>, Dictionary<string, object>>> bunches =
        new Dictionary<string, Func<string, Dictionary<string, object>, Dictionary<string, object>>>();

    public static void registerBunch(string name)
    {
        if (name == "NearbyMessagesBunch")
        {
            bunches[name] = new NearbyMessagesModule().Dispatch;
        }
    }
}

public static class NativeGateway
{
    // A name that no module is registered under answers null.
    public static Dictionary<string, object> dispatch(string bunch, string method, Dictionary<string, object> options = null)
    {
        Func<string, Dictionary<string, object>, Dictionary<string, object>> module;
        return BunchManager.bunches.TryGetValue(bunch, out module) ? module(method, options) : null;
    }
}

internal class NearbyMessagesModule
{
    private string folder;
    private string id = Guid.NewGuid().ToString("N");
    private bool initialized;
    private bool publishing;
    private bool subscribing;
    private Dictionary<string, string> seen = new Dictionary<string, string>();
    private Queue<object> queue = new Queue<object>();

    public Dictionary<string, object> Dispatch(string method, Dictionary<string, object> options)
    {
        switch (method)
        {
            case "initWithAPIKey":
                folder = Environment.GetEnvironmentVariable("NEARBY_MESSAGES_DIR") ?? Path.Combine(Path.GetTempPath(), "nearby-messages");
                Directory.CreateDirectory(folder);
                initialized = true;
                return Answer(true);
            case "isInitialized":
                return Answer(initialized);
            case "deinit":
                Dispatch("unpublish", null);
                Dispatch("unsubscribe", null);
                initialized = false;
                return Answer(true);
            case "publish":
                // Written aside, then moved in, so a subscriber never reads half a message.
                File.WriteAllText(Path.Combine(folder, "." + id), (string)options["message"]);
                File.Move(Path.Combine(folder, "." + id), Path.Combine(folder, id), true);
                publishing = true;
                return Answer(true);
            case "unpublish":
                File.Delete(Path.Combine(folder, id));
                publishing = false;
                return Answer(true);
            case "isPublishing":
                return Answer(publishing);
            case "subscribe":
                subscribing = true;
                return Answer(true);
            case "unsubscribe":
                subscribing = false;
                seen.Clear();
                queue.Clear();
                return Answer(true);
            case "isSubscribing":
                return Answer(subscribing);
            case "popMessage":
                return PopMessage();
        }
        return null;
    }

    // The folder is read again only once the events of the last read are all popped.
    private Dictionary<string, object> PopMessage()
    {
        if (subscribing && queue.Count == 0)
        {
            Dictionary<string, string> now = new Dictionary<string, string>();
            foreach (string file in Directory.GetFiles(folder))
            {
                string device = Path.GetFileName(file);
                try
                {
                    if (device != id && !device.StartsWith("."))
                    {
                        now[device] = File.ReadAllText(file);
                    }
                }
                catch (IOException)
                {
                }
            }
            Compare(seen, now, "MessageLost");
            Compare(now, seen, "MessageFound");
            seen = now;
        }
        return queue.Count > 0 ? Answer(queue.Dequeue()) : new Dictionary<string, object>();
    }

    // Queues an event for each message in from that other does not hold.
    private void Compare(Dictionary<string, string> from, Dictionary<string, string> other, string type)
    {
        foreach (KeyValuePair<string, string> message in from)
        {
            string content;
            if (!other.TryGetValue(message.Key, out content) || content != message.Value)
            {
                queue.Enqueue(new Dictionary<string, object> { { "type", type }, { "content", message.Value } });
            }
        }
    }

    private static Dictionary<string, object> Answer(object value)
    {
        return new Dictionary<string, object> { { "value", value } };
    }
}
