/*
 * Thin Unity-side wrapper that forwards every call to a native plugin through NativeGateway,
 * addressed by the name "NearbyMessagesBunch". Commands go out as a method name plus an optional
 * options dictionary, and status queries read a boolean from the reply's "value" entry. Found and
 * lost messages are not pushed into Unity: ProcessMessage pops one queued event from the plugin
 * per call and raises the matching event.
 */
using UnityEngine;
using System.Collections.Generic;

public class NearbyMessagesBunch : MonoBehaviour {

    /// <summary>
    /// Sent to the plugin as the "apiKey" option when initializing.
    /// </summary>
    private const string kAPIKey = "YOUR_API_KEY";

    #region Public Events

    public StringDelegate OnMessageFound;
    public StringDelegate OnMessageLost;

    public delegate void StringDelegate(string s);
    public delegate void VoidDelegate();

	#endregion

	#region Singleton

    private static NearbyMessagesBunch INSTANCE = null;
    private static string BUNCH = "NearbyMessagesBunch";

    public static NearbyMessagesBunch GetInstance()
    {
        return INSTANCE;
    }

    /// <summary>
    /// Returns false when the plugin has nothing queued or the entry lacks a type or content;
    /// returns true for any well-formed entry, even one whose type is empty or not recognized, in
    /// which case no event is raised.
    /// </summary>
    public bool ProcessMessage()
    {
        Dictionary<string, object> result = NativeGateway.dispatch(BUNCH, "popMessage", null);
        if(result == null || !result.ContainsKey("value"))
        {
            return false;
        }

        Dictionary<string, object> data = result["value"] as Dictionary<string, object>;
        if(data == null || !data.ContainsKey("type") || !data.ContainsKey("content"))
        {
            return false;
        }

        string type = data["type"] as string;
        string content = data["content"] as string;

        if(!string.IsNullOrEmpty(type))
        {
            switch(type)
            {
                case "MessageFound":
                {
                    if(OnMessageFound != null)
                    {
                        OnMessageFound(content);
                    }
                    break;
                }
                case "MessageLost":
                {
                    if(OnMessageLost != null)
                    {
                        OnMessageLost(content);
                    }
                    break;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The Bluetooth power alert flag is forwarded unchanged to the plugin along with the key.
    /// </summary>
    public void Init(bool showBluetoothPowerAlert = true)
    {
        Dictionary<string, object> options = new Dictionary<string, object>();
        options.Add("apiKey", kAPIKey);
        options.Add("showBluetoothPowerAlert", showBluetoothPowerAlert);

        NativeGateway.dispatch(BUNCH, "initWithAPIKey", options);
    }

    /// <summary>
    /// Casts the reply's "value" entry straight to bool; the same holds for the two private status
    /// queries.
    /// </summary>
    public bool IsInitialized()
    {
        Dictionary<string, object> result = NativeGateway.dispatch(BUNCH, "isInitialized");
        return (bool)result["value"];
    }

    public void DeInit()
    {
        NativeGateway.dispatch(BUNCH, "deinit");
    }

    /// <summary>
    /// True only while both publishing and subscribing are active.
    /// </summary>
    public bool IsSharing()
    {
        return this.isPublishing() && this.isSubscribing();
    }

    /// <summary>
    /// Audio as a discovery medium is requested only through this flag and only named for iOS.
    /// </summary>
    public void StartSharing(string message, bool useDiscoveryMediumsAudioAtiOS = false)
    {
        this.publish(message, useDiscoveryMediumsAudioAtiOS);
        this.subscribe();
    }

    public void StopSharing()
    {
        this.unpublish();
        this.unsubscribe();
    }

    private bool isPublishing()
    {
        Dictionary<string, object> result = NativeGateway.dispatch(BUNCH, "isPublishing");
        return (bool)result["value"];
    }

    private void publish(string message, bool useDiscoveryMediumsAudioAtiOS = false)
    {
        Dictionary<string, object> options = new Dictionary<string, object>();
        options.Add("message", message);
        options.Add("useDiscoveryMediumsAudioAtiOS", useDiscoveryMediumsAudioAtiOS);

        NativeGateway.dispatch(BUNCH, "publish", options);
    }

    private void unpublish()
    {
        NativeGateway.dispatch(BUNCH, "unpublish");
    }

    private bool isSubscribing()
    {
        Dictionary<string, object> result = NativeGateway.dispatch(BUNCH, "isSubscribing");
        return (bool)result["value"];
    }

    private void subscribe()
    {
        NativeGateway.dispatch(BUNCH, "subscribe");
    }

    private void unsubscribe()
    {
        NativeGateway.dispatch(BUNCH, "unsubscribe");
    }

	#endregion

	#region Mono Methods

	void Awake()
	{
		if( INSTANCE == null )
		{
			INSTANCE = this;

			// Registration with BunchManager happens once, for the instance that becomes the
			// singleton.
			BunchManager.registerBunch(BUNCH);

			DontDestroyOnLoad(this);
		}
		else
		{
			Destroy(gameObject);
		}
	}

    #endregion
}
