using UnityEngine;

namespace SciFiArsenal
{
	/// <summary>
	/// Applies a rotation to an object continuously
	/// </summary>
	public class SciFiRotation : MonoBehaviour
	{
		/// <summary>
		/// define space rotation type
		/// </summary>
		public enum spaceEnum {
			/// <summary>
			/// Local transform axises
			/// </summary>
			Local, 
			/// <summary>
			/// World axises
			/// </summary>
			World }

		/// <summary>
		/// Define between local and world space
		/// </summary>
		public spaceEnum rotateSpace; // define between local and world space


		/// <summary>
		/// Rotate axises by degrees per second
		/// </summary>
		[Header ("Rotate axises by degrees per second")]
		public Vector3 rotateVector = Vector3.zero;

		void Start ()
		{

		}

		void Update ()
		{
			if (rotateSpace == spaceEnum.Local) {
				// rotateVector is degrees per second, so Time.deltaTime keeps the speed frame-rate
				// independent. For example, 90 on Y at 60 fps turns 1.5 degrees per frame.
				transform.Rotate (rotateVector * Time.deltaTime);
			}
			if (rotateSpace == spaceEnum.World) {
				// Same rate, but about the world axes instead of the object's own.
				transform.Rotate (rotateVector * Time.deltaTime, Space.World);
			}

		}


	}

}
