// Stand-in for the host game's libraries (KinematicCharacterController, HG): the character motor core and blendable values.
using UnityEngine;

namespace KinematicCharacterController
{
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        public virtual void OnForceUnground() { }
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        bool _mustUnground;
        float _mustUngroundTimeCounter;

        internal bool MustUnground => _mustUnground || _mustUngroundTimeCounter > 0f;
        public Vector3 TransientPosition => transform.position;
        internal Vector3 InitialSimulationPosition { get; private set; }

        /// <summary>
        /// The bypassInterpolation flag is ignored in this stub. In KinematicCharacterController, a
        /// true value also moves the interpolation start point, so the body does not glide over
        /// from its old spot.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            InitialSimulationPosition = position;
        }

        public void ForceUnground(float time = 0.1f)
        {
            _mustUnground = true;
            _mustUngroundTimeCounter = time;
            var controller = GetComponent<BaseCharacterController>();
            if (controller != null) controller.OnForceUnground();
        }

        public void Tick()
        {
            _mustUngroundTimeCounter -= Time.fixedDeltaTime;
            if (_mustUngroundTimeCounter <= 0f)
            {
                _mustUngroundTimeCounter = 0f;
                _mustUnground = false;
            }
        }
    }
}

namespace HG
{
    internal static class NamespaceMarker { }
}

namespace HG.BlendableTypes
{
    public struct BlendableFloat
    {
        public float value;
        public float alpha;

        public BlendableFloat(float value)
        {
            this.value = value;
            alpha = 1f;
        }

        public static implicit operator BlendableFloat(float value) => new BlendableFloat(value);
    }

    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;

        public BlendableVector3(Vector3 value)
        {
            this.value = value;
            alpha = 1f;
        }

        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3(value);
    }

    internal struct BlendableBool
    {
        public bool value;
        public float alpha;

        public static implicit operator BlendableBool(bool value) => new BlendableBool { value = value, alpha = 1f };
    }
}
