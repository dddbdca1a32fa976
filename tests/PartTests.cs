/*
 * Tests for the Part scripts, driven through the Unity stub by advancing time with Engine.Frame.
 * The table tests build a scroll view, its content and a template cell by hand. They check that
 * UTableView creates cells only for visible rows, recycles them on scroll, lays out grid columns,
 * and reports clicks by each cell's current index. The BLE and Bunch tests point environment
 * variables at fresh temporary folders, where written or deleted files make a peer appear or
 * vanish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PartTests
{
    private static string NewFolder(string variable)
    {
        // The GUID makes every folder unique, so leftover files from another test are never seen.
        // The folder itself is not created here.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable(variable, folder);
        return folder;
    }

    /// <summary>
    /// Frames advance 0.1 s each until until() is true or the time runs out. The elapsed time is
    /// returned, and it is 0 if until() is already true.
    /// </summary>
    private static float Play(float seconds, Func<bool> until)
    {
        float time = 0;
        while (time < seconds && !until())
        {
            Engine.Frame(0.1f);
            time += 0.1f;
        }
        return time;
    }

    // Another device on the radio, advertising the nearby-messages service with two slots.
    private static void Advertise(string radio, string address, byte[] first, byte[] second)
    {
        // The layout is radio/address/service, with one file per characteristic slot and a name
        // file beside the service.
        string service = Path.Combine(radio, address, NearbyMessagesBLE.ServiceUUID);
        Directory.CreateDirectory(service);
        File.WriteAllText(Path.Combine(radio, address, "name"), "peer");
        File.WriteAllBytes(Path.Combine(service, NearbyMessagesBLE.CharacteristicUUIDs[0]), first);
        File.WriteAllBytes(Path.Combine(service, NearbyMessagesBLE.CharacteristicUUIDs[1]), second);
    }

    private static NearbyMessagesBLE InitBle()
    {
        NearbyMessagesBLE ble = new GameObject("ble").AddComponent<NearbyMessagesBLE>();
        ble.Init();
        // Init may finish over several frames, so up to one second of frames is played until
        // IsInitialized is true.
        Play(1, () => ble.IsInitialized);
        return ble;
    }

    // A view of 600 x 200 and cells of 300 x 50, anchored at the content's top-left.
    private static UTableView NewTable(int rows, int cols, float contentAnchorMaxX, List<int> clicks)
    {
        // The view has no parent, so its rect is its sizeDelta, 600 × 200. With anchorMaxX 1 the
        // content spans those 600; with 0 its width is its own sizeDelta.x.
        RectTransform view = new GameObject("scroll", typeof(RectTransform), typeof(ScrollRect)).GetComponent<RectTransform>();
        view.sizeDelta = new Vector2(600, 200);
        RectTransform content = new GameObject("content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(view, false);
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(contentAnchorMaxX, 1);
        view.GetComponent<ScrollRect>().content = content;
        RectTransform cell = new GameObject("cell", typeof(RectTransform)).GetComponent<RectTransform>();
        cell.SetParent(content, false);
        cell.sizeDelta = new Vector2(300, 50);
        new GameObject("button", typeof(Button)).transform.SetParent(cell, false);
        UTableView table = content.gameObject.AddComponent<UTableView>();
        table._cell = cell;
        table._rows = rows;
        table._cols = cols;
        table._onUpdate = new UTableView.UpdatedEvent();
        // Each filled cell is named after its row, which is what Names reads back.
        table._onUpdate.AddListener((index, filled) => filled.name = "row " + UTableView.RowOf(index));
        table._onClick = new UTableView.ClickedEvent();
        table._onClick.AddListener((index, selectable) => clicks.Add(index));
        // One frame runs Update, so the table is filled before it is returned.
        Engine.Frame(0);
        return table;
    }

    // Row 0's cells, each as its column and its x.
    private static string[] RowZero(UTableView table)
    {
        return Enumerable.Range(0, table._cols).Where(col => table.GetCell(0, col) != null)
            .Select(col => col + " at " + table.GetCell(0, col).anchoredPosition.x).ToArray();
    }

    private static string[] Names(UTableView table)
    {
        return table.GetComponentsInChildren<UCellController>().Select(c => c.gameObject.name).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void TableHoldsOnlyVisibleRowsAndRecyclesThemOnScroll()
    {
        UTableView table = NewTable(100, 1, 0, new List<int>());
        UCellController[] cells = table.GetComponentsInChildren<UCellController>();
        // A 200-high view over 50-high cells shows rows 0 to 4; row 4 is only partly visible.
        Assert.Equal(new[] { "row 0", "row 1", "row 2", "row 3", "row 4" }, Names(table));
        RectTransform content = table.GetComponent<RectTransform>();
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, content.anchoredPosition.y + 200);
        Engine.Frame(0);
        // Scrolling by 200 moves the first row to 200 / 50 = 4. The same five controllers are
        // reused, and only one of them is the uncloned template.
        Assert.Equal(new[] { "row 4", "row 5", "row 6", "row 7", "row 8" }, Names(table));
        Assert.Equal(cells.OrderBy(c => c.GetHashCode()), table.GetComponentsInChildren<UCellController>().OrderBy(c => c.GetHashCode()));
        Assert.Single(cells, c => !c._cloned);
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, content.anchoredPosition.y - 50);
        Engine.Frame(0);
        table.transform.parent.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 50);
        Engine.Frame(0);
        // Scrolling back by 50 puts row 3 at the top, and a 50-high view then shows row 3 and part
        // of row 4.
        Assert.Equal(new[] { "row 3", "row 4" }, Names(table));
        // Destroying the view drops its behaviours from the static Engine list, so they get no
        // Update in later tests.
        GameObject.Destroy(table.transform.parent.gameObject);
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(0f)]
    public void TableGridShowsTheViewsColumnsInPlaceAndScrollsRight(float contentAnchorMaxX)
    {
        UTableView table = NewTable(20, 4, contentAnchorMaxX, new List<int>());
        // Each cell's x is col × 300 + 150. Both anchor settings must give the same layout.
        Assert.Equal(new[] { "0 at 150", "1 at 450", "2 at 750" }, RowZero(table));
        RectTransform content = table.GetComponent<RectTransform>();
        content.anchoredPosition = new Vector2(content.anchoredPosition.x - 600, content.anchoredPosition.y);
        Engine.Frame(0);
        Assert.Equal(new[] { "1 at 450", "2 at 750", "3 at 1050" }, RowZero(table));
        GameObject.Destroy(table.transform.parent.gameObject);
    }

    [Fact]
    public void TableClickReportsTheCellsCurrentIndex()
    {
        List<int> clicks = new List<int>();
        UTableView table = NewTable(100, 1, 0, clicks);
        RectTransform content = table.GetComponent<RectTransform>();
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, content.anchoredPosition.y + 100);
        Engine.Frame(0);
        // After the scroll by 100, these cells may have been recycled from other rows. The click
        // must report the cell's current index, not the index it was created for.
        table.GetCell(5, 0).GetComponentsInChildren<Button>()[0].onClick.Invoke();
        table.GetCell(2, 0).GetComponentsInChildren<Button>()[0].onClick.Invoke();
        Assert.Equal(new[] { UTableView.IndexOf(5, 0), UTableView.IndexOf(2, 0) }, clicks);
        GameObject.Destroy(table.transform.parent.gameObject);
    }

    [Fact]
    public void BleRefusesLongMessagesAndFindsAPeerOnceThenLosesIt()
    {
        string radio = NewFolder("BLE_RADIO_DIR");
        NearbyMessagesBLE ble = InitBle();
        List<string> found = new List<string>();
        List<string> lost = new List<string>();
        ble.OnMessageFound = found.Add;
        ble.OnMessageLost = lost.Add;
        // 21 'é' characters are 42 bytes in UTF-8, and publish refuses them.
        Assert.False(ble.publish(new string('é', 21)));
        ble.StartSharing("mine");
        Assert.True(ble.IsScanning);
        Advertise(radio, "PEER", Encoding.UTF8.GetBytes("hello"), new byte[] { 0 });
        Play(5, () => false);
        // Five seconds of repeated scans still report the peer once. The slot's single trailing
        // zero is dropped, which leaves "hello".
        Assert.Equal(new[] { "hello" }, found);
        Directory.Delete(Path.Combine(radio, "PEER"), true);
        float time = Play(10, () => lost.Count > 0);
        Assert.Equal(new[] { "hello" }, lost);
        // After the peer's folder is removed, the loss must be reported between 2.9 and 5.5 s
        // later.
        Assert.InRange(time, 2.9f, 5.5f);
        ble.StopSharing();
        ble.DeInit();
        GameObject.Destroy(ble.gameObject);
    }

    [Fact]
    public void PeripheralJoinsItsSlotsWithoutTrailingZeros()
    {
        string radio = NewFolder("BLE_RADIO_DIR");
        NearbyMessagesBLE ble = InitBle();
        // C3 A9 is é in UTF-8. The zeros after it are dropped before the two slots are joined.
        Advertise(radio, "PEER", Encoding.UTF8.GetBytes("twenty bytes exactly"), new byte[] { 0xC3, 0xA9, 0, 0 });
        string message = null;
        new Peripheral("PEER", "peer").Communicate((content, isFound) => message = content);
        Play(1, () => message != null);
        Assert.Equal("twenty bytes exactlyé", message);
        ble.DeInit();
        GameObject.Destroy(ble.gameObject);
    }

    [Fact]
    public void BunchRaisesFoundThenLostAndStopsWhenNothingIsQueued()
    {
        string folder = NewFolder("NEARBY_MESSAGES_DIR");
        NearbyMessagesBunch bunch = new GameObject("bunch").AddComponent<NearbyMessagesBunch>();
        List<string> events = new List<string>();
        bunch.OnMessageFound = content => events.Add("found " + content);
        bunch.OnMessageLost = content => events.Add("lost " + content);
        bunch.Init();
        Assert.True(bunch.IsInitialized());
        bunch.StartSharing("mine");
        Assert.True(bunch.IsSharing());
        // Each call handles at most one queued event and returns false when none is waiting.
        Assert.False(bunch.ProcessMessage());
        File.WriteAllText(Path.Combine(folder, "peer"), "hello");
        Assert.True(bunch.ProcessMessage());
        File.Delete(Path.Combine(folder, "peer"));
        Assert.True(bunch.ProcessMessage());
        Assert.False(bunch.ProcessMessage());
        Assert.Equal(new[] { "found hello", "lost hello" }, events);
        bunch.StopSharing();
        bunch.DeInit();
        GameObject.Destroy(bunch.gameObject);
    }
}
