/*
 * Converts a quaternion to Euler angles in degrees, returned as X pitch, Y yaw, Z roll.
 */
using System;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.Xna
{
    public static class MathExtensions
    {
        // Euler angles in degrees (X pitch, Y yaw, Z roll): the inverse of
        // Quaternion.CreateFromYawPitchRoll(ToRadians(Y), ToRadians(X), ToRadians(Z)).
        public static Vector3 ToEulerAngles(this Quaternion _quaternion)
        {
            // Normalizing first means a quaternion of any nonzero length gives the same angles.
            Quaternion q = Quaternion.Normalize(_quaternion);
            // Clamping keeps rounding error from pushing the sine past ±1, where Asin would return
            // NaN; at exactly ±1 the pitch is ±90 degrees.
            double fSinPitch = Math.Max(-1.0, Math.Min(1.0, 2.0 * (q.W * q.X - q.Y * q.Z)));
            double fPitch = Math.Asin(fSinPitch);
            double fYaw = Math.Atan2(2.0 * (q.W * q.Y + q.X * q.Z), 1.0 - 2.0 * (q.X * q.X + q.Y * q.Y));
            double fRoll = Math.Atan2(2.0 * (q.W * q.Z + q.X * q.Y), 1.0 - 2.0 * (q.X * q.X + q.Z * q.Z));
            return new Vector3(MathHelper.ToDegrees((float)fPitch), MathHelper.ToDegrees((float)fYaw), MathHelper.ToDegrees((float)fRoll));
        }
    }
}
