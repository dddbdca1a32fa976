/*
 * Shares one short text message with nearby devices over Bluetooth LE and reports the messages it
 * finds on other devices. Publishing splits the message's UTF-8 bytes across two readable
 * characteristics of one service and advertises under a random name. Subscribing starts a scan
 * plus a per-frame coroutine that connects to one discovered peripheral at a time through
 * Peripheral and re-queues each one once its timer passes the refresh interval. A connection still
 * open after the expiry interval is dropped and reported as lost. Init must have succeeded before
 * the coroutine does any work, and Awake keeps a single surviving instance.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class NearbyMessagesBLE : MonoBehaviour
{
    #region Public Events

    /// <summary>
    /// Found is raised only the first time a peripheral's message is fully read; Lost is raised
    /// when a found peripheral's connection times out, carrying the message it last reported.
    /// </summary>
    public StringDelegate OnMessageFound;
    public StringDelegate OnMessageLost;

    public delegate void StringDelegate(string content);
    public delegate void VoidDelegate();

    #endregion

    #region Constants

    /// <summary>
    /// Bytes carried by each characteristic; the message is split into chunks of this size.
    /// </summary>
    public static readonly int MTU = 20;
    public static readonly string ServiceUUID = "C9F0";
    public static readonly List<string> CharacteristicUUIDs = new List<string> { "C9F1", "C9F2" };
    /// <summary>
    /// 20 bytes times 2 characteristics gives a 40-byte limit on the encoded message.
    /// </summary>
    public static readonly int MaxMessageSize = MTU * CharacteristicUUIDs.Count;
    /// <summary>
    /// Peripheral timers are compared against these in seconds: after 2 s a peripheral is queued
    /// for another read, and after 3 s an open connection counts as timed out.
    /// </summary>
    public static readonly System.TimeSpan ExpirationTime = new System.TimeSpan(0, 0, 3);
    public static readonly System.TimeSpan RefreshTime = new System.TimeSpan(0, 0, 2);

    #endregion

    #region Private Members

    /// <summary>
    /// Keyed by device address; it outlives stop and restart of the scan and is emptied only by
    /// DeInit.
    /// </summary>
    private Dictionary<string, Peripheral> peripherals = new Dictionary<string, Peripheral>();
    private bool isInitialized;
    private bool isAdvertising;
    private bool isScanning;

    #endregion

    #region Public Properties

    public bool IsInitialized { get { return isInitialized; } private set { isInitialized = value; } }
    public bool IsAdvertising { get { return isAdvertising; } private set { isAdvertising = value; } }
    public bool IsScanning { get { return isScanning; } private set { isScanning = value; } }

    #endregion

    #region Public Methods

    /// <summary>
    /// Registers both characteristics and then the service; IsInitialized becomes true only in the
    /// success callback, and the scan coroutine waits on that flag.
    /// </summary>
    public void Init()
    {
        BluetoothLEHardwareInterface.Initialize(true, true,
            () =>
            {
                foreach (string characteristicUUID in CharacteristicUUIDs)
                {
                    BluetoothLEHardwareInterface.CreateCharacteristic(characteristicUUID,
                        BluetoothLEHardwareInterface.CBCharacteristicProperties.CBCharacteristicPropertyRead,
                        BluetoothLEHardwareInterface.CBAttributePermissions.CBAttributePermissionsReadable,
                        null, 0, null);
                }

                BluetoothLEHardwareInterface.CreateService(ServiceUUID, true, null);
                IsInitialized = true;
            },
            (s) =>
            {
                IsInitialized = false;
                BluetoothLEHardwareInterface.Log(s);
            });
    }

    public void DeInit()
    {
        BluetoothLEHardwareInterface.DeInitialize(null);
        IsInitialized = false;

        if (peripherals != null)
        {
            peripherals.Clear();
        }
    }

    /// <summary>
    /// Scanning starts only if publish accepted the message, so a message over 40 bytes starts
    /// neither advertising nor scanning.
    /// </summary>
    public void StartSharing(string message)
    {
        if (publish(message))
        {
            subscribe();
        }
    }

    public void StopSharing()
    {
        unpublish();
        unsubscribe();
    }

    public bool publish(string message)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(message);

        // Rejects the message before any characteristic is changed.
        if (data.Length > MaxMessageSize)
        {
            return false;
        }

        int bytesSent = 0;
        foreach (string characteristicUUID in CharacteristicUUIDs)
        {
            byte[] packet = null;
            // A 25-byte message sends 20 bytes in the first characteristic and 5 in the second; a
            // 10-byte message sends all 10 in the first and a single zero byte in the second,
            // which Peripheral strips when reassembling.
            int bytesToCopy = Mathf.Min(data.Length - bytesSent, MTU);
            if (bytesToCopy > 0)
            {
                packet = new byte[bytesToCopy];
                System.Buffer.BlockCopy(data, bytesSent, packet, 0, bytesToCopy);
                bytesSent += bytesToCopy;
            }
            else
            {
                packet = new byte[] { 0x00 }; // Passing 0-length data doesn't update the characteristic.
            }

            BluetoothLEHardwareInterface.UpdateCharacteristicValue(characteristicUUID, packet, packet.Length);
        }

        // The range's upper bound is exclusive, so the name is always six lowercase hex digits.
        string peripheralName = Random.Range(0, 0xffffff).ToString("x6");
        BluetoothLEHardwareInterface.PeripheralName(peripheralName);

        BluetoothLEHardwareInterface.StartAdvertising(
            () =>
            {
                IsAdvertising = true;
            });

        // True means the data was accepted; IsAdvertising turns true later, when the start
        // callback runs.
        return true;
    }

    public void unpublish()
    {
        BluetoothLEHardwareInterface.StopAdvertising(
            () =>
            {
                IsAdvertising = false;
            });
    }

    public void subscribe()
    {
        IsScanning = true;
        // Started by name so that unsubscribe can stop it by the same name; the queue and current
        // connection are locals of the coroutine and are rebuilt on each start.
        StartCoroutine("subscription");
    }

    public void unsubscribe()
    {
        BluetoothLEHardwareInterface.StopScan();
        StopCoroutine("subscription");
        IsScanning = false;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Runs once per frame: wait for initialization, drive the current connection, drop it on
    /// timeout, then advance every peripheral's timer and queue those due for a read.
    /// </summary>
    private IEnumerator subscription()
    {
        Queue<string> delayedConnections = new Queue<string>();
        string currentConnection = null;

        // Only addresses not seen before are added and queued here; known ones come back through
        // the timer pass below.
        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { ServiceUUID }, 
            (address, name) =>
            {
                if (!peripherals.ContainsKey(address))
                {
                    Peripheral peripheral = new Peripheral(address, name);
                    peripherals.Add(address, peripheral);
                    delayedConnections.Enqueue(address);
                }
            });

        while (true)
        {
            while (!IsInitialized)
            {
                yield return null;
            }

            if (delayedConnections.Count > 0)
            {
                if (currentConnection == null)
                {
                    // A new address is taken from the queue only when no connection is in
                    // progress, so one peripheral is talked to at a time.
                    currentConnection = delayedConnections.Dequeue();
                }

                Peripheral p = peripherals[currentConnection];
                if (!p.IsCommunicating)
                {
                    p.Communicate((message, isFound) =>
                    {
                        // The flag is whether the peripheral had already been found, so repeat
                        // reads of the same peripheral raise no event.
                        if (!isFound)
                        {
                            if (OnMessageFound != null)
                            {
                                OnMessageFound(message);
                            }
                        }

                        // Disconnecting after a successful read frees the slot for the next queued
                        // address; passing false means no lost event.
                        p.Disconnect(null, false);
                        currentConnection = null;
                    });
                }
            }

            if (currentConnection != null)
            {
                Peripheral p = peripherals[currentConnection];
                // The timer is reset by Communicate and on each complete read, so reaching 3 s
                // means the connection produced no full message in time.
                if (p.Time >= ExpirationTime.TotalSeconds)
                {
                    if (p.IsCommunicating)
                    {
                        p.Disconnect((message) =>
                        {
                            if (OnMessageLost != null)
                            {
                                OnMessageLost(message);
                            }
                        }, true);
                    }

                    currentConnection = null;
                    // Waits one frame before the timer pass runs.
                    yield return null;
                }
            }

            foreach (string key in peripherals.Keys)
            {
                Peripheral p = peripherals[key];
                p.Update(Time.deltaTime);

                bool isExpired = p.Time >= ExpirationTime.TotalSeconds;
                // The refresh test (2 s) also covers the expiry test (3 s); the Contains check
                // keeps each address in the queue at most once.
                bool isActionable = p.Time >= RefreshTime.TotalSeconds;

                if (isActionable || isExpired)
                {
                    if (!delayedConnections.Contains(key))
                    {
                        delayedConnections.Enqueue(key);
                    }
                }
            }

            yield return null;
        }
    }

    #endregion

    #region Singleton

    private static NearbyMessagesBLE INSTANCE = null;

    public static NearbyMessagesBLE GetInstance()
    {
        return INSTANCE;
    }

    #endregion

    #region Mono Methods

    void Awake()
    {
        if ( INSTANCE == null )
        {
            INSTANCE = this;
            DontDestroyOnLoad( this );
        }
        else
        {
            // A second instance destroys its own object, so GetInstance keeps returning the first.
            Destroy( gameObject );
        }
    }

    #endregion
}
