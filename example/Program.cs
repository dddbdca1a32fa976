// The example plays the caller's and the engine's part:
//   stream FILE [zlib|gzip]   reads FILE through Chameleon's Stream on the native stand-in
//   ble MESSAGE [SECONDS]     shares MESSAGE with NearbyMessagesBLE
//   bunch MESSAGE [SECONDS]   shares MESSAGE with NearbyMessagesBunch
//   table ROWS [COLS]         lays out, scrolls and clicks a UTableView
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Chameleon;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static int Main(string[] args)
    {
        switch (args.Length > 1 ? args[0] : null)
        {
            // Any header word other than "gzip", "zlib" included, picks the zlib header.
            case "stream": return StreamFile(args[1], args.Length > 2 ? args[2] : null);
            case "ble": return Ble(args[1], Seconds(args));
            case "bunch": return Bunch(args[1], Seconds(args));
            case "table": return Table(int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 1);
        }
        Console.Error.WriteLine("usage: stream FILE [zlib|gzip] | ble MESSAGE [SECONDS] | bunch MESSAGE [SECONDS] | table ROWS [COLS]");
        return 2;
    }

    static int StreamFile(string file, string header)
    {
        // The binding is set before any stream is made, so the stream work below runs on
        // NativeSkin.
        Skin._extern = new NativeSkin();
        using (Chameleon.Services.Stream stream = Chameleon.Services.Stream.FromFile(file))
        {
            if (header != null)
            {
                stream.Unzip(header == "gzip" ? Skin.GZIP_HEADER : Skin.ZLIB_HEADER);
            }
            // The digest is only set up here. Its bytes are read with GetHash after ToString has
            // read the stream through.
            stream.Hash(Skin.SHA256);
            string text = stream.ToString();
            // A null text is treated as a file that could not be read. The early return also skips
            // FreeFinal.
            if (text == null)
            {
                Console.Error.WriteLine("cannot read " + file);
                return 1;
            }
            Console.WriteLine(text);
            // Convert.ToHexString gives uppercase digits, so they are lowered. A 32-byte SHA-256
            // digest prints as 64 hex characters.
            Console.WriteLine("SHA256 " + Convert.ToHexString(stream.GetHash(Skin.SHA256)).ToLowerInvariant());
        }
        Skin.FreeFinal();
        return 0;
    }

    static double Seconds(string[] args)
    {
        // With no third argument the default is 10 seconds. For example, "ble hello 2.5" shares
        // for 2.5 seconds.
        return args.Length > 2 ? double.Parse(args[2]) : 10;
    }

    // Plays frames in real time, about thirty a second, while until holds.
    static void Play(Func<bool> until)
    {
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        // The condition is checked before each frame, so an until that is false at the start plays
        // no frame at all.
        while (until())
        {
            Thread.Sleep(33);
            double now = clock.Elapsed.TotalSeconds;
            // The delta is the real time since the previous frame, not the nominal 33 ms. The
            // first frame counts from the stopwatch's start, so it is usually a little over 0.033
            // s.
            Engine.Frame((float)(now - last));
            last = now;
        }
    }

    static int Ble(string message, double seconds)
    {
        NearbyMessagesBLE ble = new GameObject("NearbyMessages").AddComponent<NearbyMessagesBLE>();
        ble.OnMessageFound = content => Console.WriteLine("found: " + content);
        ble.OnMessageLost = content => Console.WriteLine("lost: " + content);
        ble.Init();
        // Frames are played until initialization is reported, with no time limit. The stub
        // delivers native callbacks only during a frame.
        Play(() => !ble.IsInitialized);
        ble.StartSharing(message);
        // Scanning that has not started after StartSharing is taken to mean the message was
        // refused for its size.
        if (!ble.IsScanning)
        {
            Console.Error.WriteLine("message refused: over " + NearbyMessagesBLE.MaxMessageSize + " bytes");
            ble.DeInit();
            return 1;
        }
        Stopwatch clock = Stopwatch.StartNew();
        Play(() => clock.Elapsed.TotalSeconds < seconds);
        ble.StopSharing();
        ble.DeInit();
        return 0;
    }

    static int Bunch(string message, double seconds)
    {
        NearbyMessagesBunch bunch = new GameObject("NearbyMessages").AddComponent<NearbyMessagesBunch>();
        bunch.OnMessageFound = content => Console.WriteLine("found: " + content);
        bunch.OnMessageLost = content => Console.WriteLine("lost: " + content);
        bunch.Init();
        bunch.StartSharing(message);
        Stopwatch clock = Stopwatch.StartNew();
        Play(() =>
        {
            // ProcessMessage is called until it returns false, so every queued found or lost event
            // is handled before the time check.
            while (bunch.ProcessMessage())
            {
            }
            return clock.Elapsed.TotalSeconds < seconds;
        });
        bunch.StopSharing();
        bunch.DeInit();
        return 0;
    }

    static int Table(int rows, int cols)
    {
        GameObject scroll = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect));
        RectTransform view = scroll.GetComponent<RectTransform>();
        view.sizeDelta = new Vector2(600, 200);
        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(view, false);
        RectTransform table = content.GetComponent<RectTransform>();
        // The content is pinned to the view's top edge and stretched across its width, so rows
        // grow downward from the top.
        table.anchorMin = new Vector2(0, 1);
        table.anchorMax = new Vector2(1, 1);
        scroll.GetComponent<ScrollRect>().content = table;
        GameObject cell = new GameObject("Cell", typeof(RectTransform));
        cell.transform.SetParent(table, false);
        RectTransform template = cell.GetComponent<RectTransform>();
        template.anchorMin = new Vector2(0, 1);
        template.anchorMax = new Vector2(0, 1);
        template.sizeDelta = new Vector2(300, 50);
        new GameObject("Button", typeof(Button)).transform.SetParent(template, false);

        UTableView tableView = content.AddComponent<UTableView>();
        tableView._cell = template;
        tableView._rows = rows;
        tableView._cols = cols;
        tableView._onUpdate = new UTableView.UpdatedEvent();
        // Each filled cell is renamed from its index, so PrintCells can show which row and column
        // a reused cell now holds.
        tableView._onUpdate.AddListener((index, filled) =>
            filled.name = "row " + UTableView.RowOf(index) + " col " + UTableView.ColumnOf(index));
        tableView._onClick = new UTableView.ClickedEvent();
        tableView._onClick.AddListener((index, selectable) =>
            Console.WriteLine("clicked: row " + UTableView.RowOf(index) + " col " + UTableView.ColumnOf(index)));

        // A zero-delta frame lets UTableView lay out the visible cells without advancing any time.
        Engine.Frame(0);
        PrintCells(table);
        // Moving the content left by the view width and up by its height shows the part one page
        // lower and one view to the right. With the 600 by 200 view, x drops by 600 and y rises by
        // 200.
        table.anchoredPosition = new Vector2(table.anchoredPosition.x - view.rect.width, table.anchoredPosition.y + view.rect.height);
        Console.WriteLine("scrolled down one page and right one view width");
        Engine.Frame(0);
        PrintCells(table);
        UCellController[] cells = table.GetComponentsInChildren<UCellController>();
        // This takes the last cell in hierarchy order. An empty cells array would throw here.
        cells[cells.Length - 1].GetComponentsInChildren<Button>()[0].onClick.Invoke();
        return 0;
    }

    static void PrintCells(RectTransform table)
    {
        // Top to bottom, then left to right.
        foreach (RectTransform cell in table.GetComponentsInChildren<UCellController>()
            .Select(c => c.GetComponent<RectTransform>())
            .OrderBy(c => -c.anchoredPosition.y).ThenBy(c => c.anchoredPosition.x))
        {
            Console.WriteLine("cell " + cell.gameObject.name + " at " + cell.anchoredPosition.x + "," + cell.anchoredPosition.y);
        }
    }
}
