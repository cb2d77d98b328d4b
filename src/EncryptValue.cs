/*
 * Stores numbers as bytes XORed with a random one-byte key, and a new key is drawn on every
 * SetData. EncryptValue does the byte handling and copying. The subclasses for int, float, double
 * and long convert values with BitConverter and provide Get, Set, ToString and implicit
 * conversions to and from the plain type.
 */
using System;
using UnityEngine;

[Serializable]
public class EncryptValue : ICloneable
{
    private byte key;
    /// <summary>
    /// Holds the XORed bytes; it stays null on an instance built with the bare constructor until
    /// SetData runs.
    /// </summary>
    private byte[] data;
    /// <summary>
    /// A single Random, created on first use and shared by all instances.
    /// </summary>
    private static System.Random random = null;

    public EncryptValue()
    {
    }

    public EncryptValue(EncryptValue other)
    {
        // Decodes other and stores the value again under a new key, so other must have had SetData
        // called.
        SetData(other.GetData());
    }

    protected void SetData(byte[] srcData)
    {
        key = GetNewKey();
        data = EncryptData(srcData);
    }

    public EncryptValue Clone()
    {
        // A copy of the same runtime type (an EncryptInt clones to an EncryptInt), under a new key.
        EncryptValue copy = (EncryptValue)MemberwiseClone();
        copy.SetData(GetData());
        return copy;
    }

    object ICloneable.Clone()
    {
        return Clone();
    }

    protected byte[] GetData()
    {
        // XOR is its own inverse, so the same routine decodes: byte 0x05 with key 0xA3 gives 0xA6,
        // and 0xA6 ^ 0xA3 gives 0x05 again.
        return EncryptData(data);
    }

    protected byte GetNewKey()
    {
        if (random == null) {

            random = new System.Random();
        }

        // Next(256) returns 0 to 255, which covers every byte value.
        byte randValue = (byte)random.Next(256);

        return randValue;
    }

    protected byte[] EncryptData(byte[] SrcBytes)
    {
        byte[] result = new byte[SrcBytes.Length];

        for (int i = 0; i < SrcBytes.Length; i++)
        {
            result[i] = (byte)(SrcBytes[i] ^ key);
        }

        return result;
    }

   

}

public class EncryptInt : EncryptValue
{
    public EncryptInt()
    {
        Set(0);
    }

    public EncryptInt(int value)
    {
        Set(value);
    }

    public void Set(int value)
    {
        SetData(BitConverter.GetBytes(value));
    }

    public int Get()
    {
        return BitConverter.ToInt32(GetData(), 0);
    }

    public static implicit operator EncryptInt(int value)
    {
        return new EncryptInt(value);
    }

    public static implicit operator int(EncryptInt encryptedValue)
    {
        // Converting a null EncryptInt throws, because Get is called on it.
        return encryptedValue.Get();
    }

    public static EncryptInt operator ++(EncryptInt value)
    {
        // Returns a new EncryptInt with a new key; the original instance is not changed, so other
        // references to it keep the old value.
        return (int)value + 1;
    }

    public static EncryptInt operator --(EncryptInt value)
    {
        return (int)value - 1;
    }

    /// <summary>
    /// Compares decoded values, not stored bytes, because equal values usually carry different
    /// keys. A null operand equals only null.
    /// </summary>
    public static bool operator ==(EncryptInt value1, EncryptInt value2)
    {
        if (ReferenceEquals(value1, null) || ReferenceEquals(value2, null))
            return ReferenceEquals(value1, value2);
        return value1.Get() == value2.Get();
    }

    public static bool operator !=(EncryptInt value1, EncryptInt value2)
    {
        return !(value1 == value2);
    }

    public override string ToString()
    {
        return Get().ToString();
    }
}

public class EncryptFloat : EncryptValue
{
    public EncryptFloat()
    {
        Set(0);
    }

    public EncryptFloat(float value)
    {
        Set(value);

    }

    public void Set(float value)
    {
        SetData(BitConverter.GetBytes(value));
    }

    public float Get()
    {
        // Reads back the four bytes that GetBytes wrote in Set, so the value round-trips exactly.
        return BitConverter.ToSingle(GetData(), 0);
    }

    public static implicit operator EncryptFloat(float value)
    {
        return new EncryptFloat(value);
    }

    public static implicit operator float(EncryptFloat encryptedValue)
    {
        return encryptedValue.Get();
    }

    public override string ToString()
    {
        return Get().ToString();
    }
}

public class EncryptDouble : EncryptValue
{
    public EncryptDouble()
    {
        Set(0);
    }

    public EncryptDouble(double value)
    {
        Set(value);
    }

    public void Set(double value)
    {
        SetData(BitConverter.GetBytes(value));
    }

    public double Get()
    {
        return BitConverter.ToDouble(GetData(), 0);
    }

    public static implicit operator EncryptDouble(double value)
    {
        return new EncryptDouble(value);
    }

    public static implicit operator double(EncryptDouble encryptedValue)
    {
        return encryptedValue.Get();
    }

    public override string ToString()
    {
        return Get().ToString();
    }

}

public class EncryptLong : EncryptValue
{
    public EncryptLong()
    {
        Set(0);
    }

    public EncryptLong(long value)
    {
        Set(value);
    }

    public void Set(long value)
    {
        SetData(BitConverter.GetBytes(value));
    }

    public long Get()
    {
        return BitConverter.ToInt64(GetData(), 0);
    }

    public static implicit operator EncryptLong(long value)
    {
        return new EncryptLong(value);
    }

    public static implicit operator long(EncryptLong encryptedValue)
    {
        return encryptedValue.Get();
    }

    public override string ToString()
    {
        return Get().ToString();
    }
}
