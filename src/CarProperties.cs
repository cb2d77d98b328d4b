using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A car's physics ranges. Each upgrade level (0..1) is mapped linearly from the value at level 0
/// (min) to the value at level 1 (max): max speed in m/s, acceleration in m/s², the boost top
/// speed as a multiplier of max speed, boost refill per second, turn rate and friction multipliers,
/// and offroad as the 0..1 lerp toward the offroad track type.
/// </summary>
public class CarProperties : MonoBehaviour
{
    /// <summary>Upgrade levels, each 0..1.</summary>
    [Serializable]
    public class Values
    {
        public float acceleration;
        public float normalMaxSpeed;
        public float boostMaxSpeed;
        public float turnSpeed;
        public float normalfriction;
        public float driftFriction;
        public float boostPerSecond;
        public float offroad;

        private float[] ToArray()
        {
            return new[] { acceleration, normalMaxSpeed, boostMaxSpeed, turnSpeed, normalfriction, driftFriction, boostPerSecond, offroad };
        }

        /// <summary>The eight values as little-endian floats, in declaration order.</summary>
        public static byte[] Serialize(Values values)
        {
            var bytes = new List<byte>();
            foreach (float f in values.ToArray()) bytes.AddRange(BitConverter.GetBytes(f));
            return bytes.ToArray();
        }

        /// <summary>Reads what Serialize wrote; missing trailing values stay 0.</summary>
        public static Values DeSerialize(byte[] bytes)
        {
            var f = new float[8];
            for (int i = 0; i < f.Length && (i + 1) * 4 <= bytes.Length; i++) f[i] = BitConverter.ToSingle(bytes, i * 4);
            return new Values
            {
                acceleration = f[0], normalMaxSpeed = f[1], boostMaxSpeed = f[2], turnSpeed = f[3],
                normalfriction = f[4], driftFriction = f[5], boostPerSecond = f[6], offroad = f[7]
            };
        }

        public override string ToString()
        {
            return string.Format("acceleration {0}, normalMaxSpeed {1}, boostMaxSpeed {2}, turnSpeed {3}, normalfriction {4}, driftFriction {5}, boostPerSecond {6}, offroad {7}",
                acceleration, normalMaxSpeed, boostMaxSpeed, turnSpeed, normalfriction, driftFriction, boostPerSecond, offroad);
        }
    }

    public Values min = new Values
    {
        acceleration = 10f, normalMaxSpeed = 26f, boostMaxSpeed = 1.25f, turnSpeed = 0.8f,
        normalfriction = 2.6f, driftFriction = 1.4f, boostPerSecond = 0.08f, offroad = 0f
    };

    public Values max = new Values
    {
        acceleration = 16f, normalMaxSpeed = 34f, boostMaxSpeed = 1.45f, turnSpeed = 1.1f,
        normalfriction = 3.4f, driftFriction = 1.8f, boostPerSecond = 0.14f, offroad = 1f
    };

    public float GetAcceleration(float level) { return Mathf.Lerp(min.acceleration, max.acceleration, level); }
    public float GetNormalMaxSpeed(float level) { return Mathf.Lerp(min.normalMaxSpeed, max.normalMaxSpeed, level); }
    public float GetBoostMaxSpeed(float level) { return Mathf.Lerp(min.boostMaxSpeed, max.boostMaxSpeed, level); }
    public float GetTurnSpeed(float level) { return Mathf.Lerp(min.turnSpeed, max.turnSpeed, level); }
    public float GetNormalFriction(float level) { return Mathf.Lerp(min.normalfriction, max.normalfriction, level); }
    public float GetDriftFriction(float level) { return Mathf.Lerp(min.driftFriction, max.driftFriction, level); }
    public float GetBoostPerSecond(float level) { return Mathf.Lerp(min.boostPerSecond, max.boostPerSecond, level); }
    public float GetOffroad(float level) { return Mathf.Lerp(min.offroad, max.offroad, level); }
}
