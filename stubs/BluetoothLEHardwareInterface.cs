// Stand-in for the Bluetooth LE plugin: the members that NearbyMessagesBLE and Peripheral call.
// The radio is a folder that every running device shares, named by BLE_RADIO_DIR (default
// ble-radio under the temp folder). An advertising device is a folder named after its address,
// holding its name and a folder per service with a file per characteristic value. Callbacks
// arrive during the engine's frames, as the plugin delivers native events on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class BluetoothLEHardwareInterface
{
    public enum CBCharacteristicProperties
    {
        CBCharacteristicPropertyRead,
    }

    public enum CBAttributePermissions
    {
        CBAttributePermissionsReadable,
    }

    private static string radio;
    private static string address;
    private static string service;
    private static string peripheralName;
    private static Dictionary<string, byte[]> characteristics = new Dictionary<string, byte[]>();
    private static string[] wantedServices;
    private static Action<string, string> scanAction;
    private static HashSet<string> reported = new HashSet<string>();
    private static List<Action> events = new List<Action>();
    private static GameObject receiver;

    private class Receiver : MonoBehaviour
    {
        void Update()
        {
            Action[] due = events.ToArray();
            events.Clear();
            foreach (Action nativeEvent in due)
            {
                nativeEvent();
            }
            if (wantedServices != null)
            {
                Scan();
            }
        }
    }

    public static void Log(string message)
    {
        Console.Error.WriteLine(message);
    }

    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        if (receiver == null)
        {
            receiver = new GameObject("BluetoothLEReceiver", typeof(Receiver));
        }
        radio = Environment.GetEnvironmentVariable("BLE_RADIO_DIR") ?? Path.Combine(Path.GetTempPath(), "ble-radio");
        address = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        try
        {
            Directory.CreateDirectory(radio);
            events.Add(action);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            events.Add(() => errorAction(e.Message));
        }
    }

    public static void DeInitialize(Action action)
    {
        Unadvertise();
        StopScan();
        characteristics.Clear();
        events.Clear();
        GameObject.Destroy(receiver);
        receiver = null;
        if (action != null)
        {
            action();
        }
    }

    /// <summary>
    /// This stub ignores properties, permissions, length and action, and stores the whole data
    /// array. The plugin builds the characteristic from these arguments and calls action when a
    /// central writes to it.
    /// </summary>
    public static void CreateCharacteristic(string uuid, CBCharacteristicProperties properties, CBAttributePermissions permissions, byte[] data, int length, Action<string, byte[]> action)
    {
        characteristics[uuid] = data;
    }

    public static void CreateService(string uuid, bool primary, Action<string> action)
    {
        service = uuid;
        if (action != null)
        {
            events.Add(() => action(uuid));
        }
    }

    public static void UpdateCharacteristicValue(string uuid, byte[] data, int length)
    {
        byte[] value = new byte[length];
        Array.Copy(data, value, length);
        characteristics[uuid] = value;
    }

    public static void PeripheralName(string newName)
    {
        peripheralName = newName;
    }

    // The device's folder is written aside, then moved in, so a scanner never sees half of it.
    public static void StartAdvertising(Action action)
    {
        Unadvertise();
        string staging = Path.Combine(radio, "." + address);
        Directory.CreateDirectory(Path.Combine(staging, service));
        foreach (KeyValuePair<string, byte[]> characteristic in characteristics)
        {
            File.WriteAllBytes(Path.Combine(staging, service, characteristic.Key), characteristic.Value ?? new byte[0]);
        }
        File.WriteAllText(Path.Combine(staging, "name"), peripheralName);
        Directory.Move(staging, Path.Combine(radio, address));
        events.Add(action);
    }

    public static void StopAdvertising(Action action)
    {
        Unadvertise();
        events.Add(action);
    }

    private static void Unadvertise()
    {
        string folder = Path.Combine(radio, address);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action)
    {
        wantedServices = serviceUUIDs;
        scanAction = action;
        reported.Clear();
    }

    public static void StopScan()
    {
        wantedServices = null;
    }

    // Reports once each other device that advertises a wanted service.
    private static void Scan()
    {
        foreach (string folder in Directory.GetDirectories(radio))
        {
            string peer = Path.GetFileName(folder);
            if (peer == address || peer.StartsWith(".") || reported.Contains(peer)
                || !Array.Exists(wantedServices, uuid => Directory.Exists(Path.Combine(folder, uuid))))
            {
                continue;
            }
            byte[] name = Read(Path.Combine(folder, "name"));
            if (name != null)
            {
                reported.Add(peer);
                scanAction(peer, System.Text.Encoding.UTF8.GetString(name));
            }
        }
    }

    private static byte[] Read(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            return null;
        }
    }

    // An address that no longer advertises never answers.
    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction)
    {
        events.Add(() =>
        {
            string folder = Path.Combine(radio, name);
            try
            {
                string[] services = Directory.GetDirectories(folder);
                connectAction(name);
                foreach (string serviceFolder in services)
                {
                    string uuid = Path.GetFileName(serviceFolder);
                    serviceAction(name, uuid);
                    foreach (string file in Directory.GetFiles(serviceFolder))
                    {
                        characteristicAction(name, uuid, Path.GetFileName(file));
                    }
                }
            }
            catch (IOException)
            {
            }
        });
    }

    public static void ReadCharacteristic(string name, string service, string characteristic, Action<string, byte[]> action)
    {
        events.Add(() =>
        {
            byte[] data = Read(Path.Combine(radio, name, service, characteristic));
            if (data != null)
            {
                action(characteristic, data);
            }
        });
    }

    public static void DisconnectPeripheral(string name, Action<string> action)
    {
        events.Add(() => action(name));
    }
}
