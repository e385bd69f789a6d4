/*
 * Serializable device token record. Its strings start empty, and registeredAtUtc takes the UTC
 * time at which the object is constructed.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class DeviceToken
    {
        public string deviceId = string.Empty;
        public string token = string.Empty;
        public string platform = string.Empty;
        public DateTime registeredAtUtc = DateTime.UtcNow;
    }
}
