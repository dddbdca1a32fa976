/*
 * Holds the state of one remote device found by the Bluetooth LE scan: its address, a timer in
 * seconds, the characteristic bytes read so far and whether its message has been found.
 * Communicate connects and reads both message characteristics; when both are cached, the bytes are
 * joined and decoded into the message and the caller's callback is told whether it was already
 * found. Disconnect clears the cache and, for a timeout, reports the last message as lost. The
 * owner advances the timer each frame through Update.
 */
using System.Collections.Generic;

public class Peripheral
{
    /// <summary>
    /// Bytes read per characteristic UUID; a full message needs an entry for each UUID in
    /// NearbyMessagesBLE.
    /// </summary>
    private Dictionary<string, byte[]> characteristicDict = new Dictionary<string, byte[]>();

    public Peripheral(string address, string name)
    {
        Address = address;
        Name = name;

        Time = 0;
        IsFound = false;

        IsCommunicating = false;
    }

    public void Communicate(System.Action<string, bool> MessageFound)
    {
        Time = 0;
        IsCommunicating = true;
        // Marking the peer expired empties the cache, so a new message is assembled only from
        // reads made on this connection.
        IsExpired = true;

        BluetoothLEHardwareInterface.ConnectToPeripheral(Address,
            (address) =>
            {
            },
            (address, service) =>
            {
            },
            (address, service, characteristic) =>
            {
                // Only the two message characteristics are read; any other characteristic the
                // device exposes is ignored.
                if (NearbyMessagesBLE.CharacteristicUUIDs.Contains(characteristic))
                {
                    BluetoothLEHardwareInterface.ReadCharacteristic(Address, service, characteristic,
                        (_, data) =>
                        {
                            characteristicDict[characteristic] = data;
                            // The first read alone fails this test; the callback runs after the
                            // read that fills the last missing characteristic.
                            if (IsValid)
                            {
                                Time = 0;
                                IsExpired = false;

                                // LastSeenMessage is taken only on the first find, so while the
                                // peripheral stays found, later reads report the same text even if
                                // its characteristics changed.
                                bool isPreviouslyFound = IsFound;
                                if (!IsFound)
                                {
                                    IsFound = true;
                                    LastSeenMessage = Message;
                                }

                                if (MessageFound != null)
                                {
                                    MessageFound(LastSeenMessage, isPreviouslyFound);
                                }
                            }
                        });
                }
            },
            (address) =>
            {
            });
    }

    public void Disconnect(System.Action<string> MessageLost, bool isTimeExpired)
    {
        Time = 0;
        IsCommunicating = false;
        IsExpired = true;

        // A disconnect after a normal read passes false and keeps the peripheral found; only a
        // timeout clears the found state and reports the message as lost.
        if (isTimeExpired && IsFound)
        {
            IsFound = false;

            if (MessageLost != null)
            {
                MessageLost(LastSeenMessage);
            }
        }

        BluetoothLEHardwareInterface.DisconnectPeripheral(Address,
            (address) =>
            {
            });
    }

    public void Update(float deltaTime)
    {
        Time += deltaTime;
    }

    public bool IsCommunicating { get; private set; }
    public bool IsExpired {
        get { return _isExpired; }
        set {
            _isExpired = value;

            // data is expired. Remove all the cached data.
            if (_isExpired)
            {
                characteristicDict.Clear();
            }
        }
    }
    private bool _isExpired;


    /// <summary>
    /// Joins the cached chunks in the order of CharacteristicUUIDs and decodes them as UTF-8, or
    /// returns null while any chunk is missing.
    /// </summary>
    public string Message
    {
        get
        {
            if (!IsValid)
            {
                return null;
            }

            int totalSize = 0;
            foreach (string characteristicUUID in NearbyMessagesBLE.CharacteristicUUIDs)
            {
                totalSize += characteristicDict[characteristicUUID].Length;
            }

            int copiedMessageSize = 0;
            byte[] msg = new byte[totalSize];
            foreach (string characteristicUUID in NearbyMessagesBLE.CharacteristicUUIDs)
            {
                byte[] data = characteristicDict[characteristicUUID];
                System.Buffer.BlockCopy(data, 0, msg, copiedMessageSize, data.Length);

                copiedMessageSize += data.Length;
            }

            // Trailing zero bytes are the padding a sender writes into an unused characteristic;
            // for chunks of 10 bytes and one zero byte, 11 bytes are joined and 10 are decoded.
            int nullCount = 0;
            int index = copiedMessageSize;
            while (index-- > 0)
            {
                if (msg[index] == 0x00)
                {
                    nullCount++;
                }
                else
                {
                    break;
                }
            }

            return System.Text.Encoding.UTF8.GetString(msg, 0, copiedMessageSize - nullCount);
        }
    }

    public string LastSeenMessage { get; private set; }
    public bool IsFound { get; private set; }

    /// <summary>
    /// Valid once every message characteristic has a non-null cached value; an empty cache, as
    /// after expiry, is never valid.
    /// </summary>
    public bool IsValid
    {
        get
        {
            foreach (string characteristicUUID in NearbyMessagesBLE.CharacteristicUUIDs)
            {
                if ((!characteristicDict.ContainsKey(characteristicUUID)) || (characteristicDict[characteristicUUID] == null))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Seconds since the last reset, advanced only by Update; reset by Communicate, Disconnect and
    /// each complete read.
    /// </summary>
    public float Time { get; private set; }
    public string Address { get; private set; }
    public string Name { get; private set; }
}
