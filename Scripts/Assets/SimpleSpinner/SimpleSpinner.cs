using UnityEngine;
using UnityEngine.UI;

namespace Assets.SimpleSpinner
{

    /// <summary>
    /// Add this script to an image and watch it pivot
    /// </summary>
    public class SimpleSpinner : MonoBehaviour
    {

        /// <summary>
        /// Interval between animating
        /// </summary>
        public float interval = 0.1f;

        /// <summary>
        /// Image reference
        /// </summary>
        private Image image;

        /// <summary>
        /// Timer
        /// </summary>
        private float timer;

        void Start()
        {
            image = GetComponent<Image>();
        }


        void Update()
        {
            // Negative about forward spins clockwise on screen.
            float rotationAmount = -450f;
            // Scaling by frame time keeps 450 degrees per second; at 60 fps each frame turns 7.5
            // degrees.
            transform.Rotate(Vector3.forward, rotationAmount * Time.deltaTime);
        }
    }
}
