using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Network side of a car: its name label and the compact state it writes for the race log and the
/// other clients. Positions are stored as three 16-bit values in 1/20 m, rotations as one packed
/// int (10 bits per Euler angle, then the boost and drift flags).
/// </summary>
public class MultiplayerCar : MonoBehaviour
{
    public PlayerNameController playerName;

    /// <summary>
    /// True when a remote car is placed from received data instead of simulating its inputs.
    /// </summary>
    public bool UseLocalData;

    private ArcadeCarController car;

    private void Awake()
    {
        car = GetComponent<ArcadeCarController>();
    }

    /// <summary>
    /// A count byte, then per car (this one first, then the players it carries, such as the
    /// master's bots) the player id (4 bytes), the compressed position and the packed rotation.
    /// </summary>
    public byte[] GetWriteData()
    {
        List<ArcadeCarController> cars = new List<ArcadeCarController>();
        cars.Add(car);
        if (car.player != null)
        {
            foreach (MyPlayer other in car.player.IncludePlayersInData)
            {
                if (other.Car != null)
                {
                    cars.Add(other.Car);
                }
            }
        }
        List<byte> bytes = new List<byte>();
        bytes.Add((byte)cars.Count);
        foreach (ArcadeCarController c in cars)
        {
            bytes.AddRange(Utils.IntToBytes(c.player != null ? c.player.ID : 0));
            bytes.AddRange(CompressedVector.Serialize(CompressedVector.GetRelativePosition(c.transform.position)));
            bytes.AddRange(Utils.IntToBytes(SerializeRotation(c.transform.rotation.eulerAngles, c.IsBoosting(), c.IsDrifting())));
        }
        return bytes.ToArray();
    }

    public static int SerializeRotation(Vector3 euler, bool boost, bool drift)
    {
        int packed = PackAngle(euler.x) | (PackAngle(euler.y) << 10) | (PackAngle(euler.z) << 20);
        if (boost)
        {
            packed |= 1 << 30;
        }
        if (drift)
        {
            packed |= 1 << 31;
        }
        return packed;
    }

    public static Vector3 DeserializeRotation(int packed, out bool boost, out bool drift)
    {
        boost = (packed & (1 << 30)) != 0;
        drift = (packed & (1 << 31)) != 0;
        return new Vector3(UnpackAngle(packed), UnpackAngle(packed >> 10), UnpackAngle(packed >> 20));
    }

    private static int PackAngle(float angle)
    {
        angle = Mathf.Repeat(angle, 360f);
        return Mathf.RoundToInt(angle / 360f * 1024f) & 1023;
    }

    private static float UnpackAngle(int bits)
    {
        return (bits & 1023) * 360f / 1024f;
    }

    public struct CompressedVector
    {
        public const float Unit = 0.05f;

        public short x;

        public short y;

        public short z;

        /// <summary>
        /// Quantizes a world position (relative to the world origin); about ±1638 m fit.
        /// </summary>
        public static CompressedVector GetRelativePosition(Vector3 pos)
        {
            CompressedVector cv;
            cv.x = Quantize(pos.x);
            cv.y = Quantize(pos.y);
            cv.z = Quantize(pos.z);
            return cv;
        }

        public static Vector3 GetWorldPosition(CompressedVector cv)
        {
            return new Vector3(cv.x * Unit, cv.y * Unit, cv.z * Unit);
        }

        public static byte[] Serialize(CompressedVector cv)
        {
            byte[] bytes = new byte[6];
            System.BitConverter.GetBytes(cv.x).CopyTo(bytes, 0);
            System.BitConverter.GetBytes(cv.y).CopyTo(bytes, 2);
            System.BitConverter.GetBytes(cv.z).CopyTo(bytes, 4);
            return bytes;
        }

        public static CompressedVector DeSerialize(byte[] bytes, ref int offset)
        {
            CompressedVector cv;
            cv.x = System.BitConverter.ToInt16(bytes, offset);
            cv.y = System.BitConverter.ToInt16(bytes, offset + 2);
            cv.z = System.BitConverter.ToInt16(bytes, offset + 4);
            offset += 6;
            return cv;
        }

        private static short Quantize(float v)
        {
            return (short)Mathf.Clamp(Mathf.RoundToInt(v / Unit), short.MinValue, short.MaxValue);
        }
    }
}
