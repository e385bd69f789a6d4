using System;

namespace PelnoRo.Models
{
    /// <summary>A plain x/y/z triple for sizes and positions sent to and from the server.</summary>
    [Serializable]
    public class Vector3Data
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public Vector3Data() { }

        public Vector3Data(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
