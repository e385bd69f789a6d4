/*
 * Request carrying a device's id, token and platform: the fields of DeviceToken without the
 * registration time.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class DeviceTokenRequest
    {
        public string deviceId = string.Empty;
        public string token = string.Empty;
        public string platform = string.Empty;
    }
}
