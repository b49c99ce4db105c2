// Stand-in for the game's character movement (RoR2, KinematicCharacterController): input, facing and a
// character motor that integrates velocity with gravity, air control and ground contact each fixed step.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>
    /// This stub keeps only the unground timer and moves nothing itself; in the kinematic character
    /// controller the motor sweeps the character's capsule and resolves collisions every step.
    /// </summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundTimer;
        public void ForceUnground(float time = 0.1f) => ungroundTimer = Math.Max(ungroundTimer, time);
    }
}

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public class ButtonState
        {
            public bool down;
            internal bool wasDown;
            public bool justPressed => down && !wasDown;
        }
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public readonly ButtonState skill1 = new ButtonState(), skill2 = new ButtonState(), skill3 = new ButtonState(),
            skill4 = new ButtonState(), jump = new ButtonState();
        public Vector3 aimOrigin => GetComponent<CharacterBody>().aimOrigin;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        // Runs after every other fixed update so a press is seen as "just pressed" for one step.
        internal void Latch()
        {
            foreach (ButtonState button in new[] { skill1, skill2, skill3, skill4, jump }) button.wasDown = button.down;
        }
    }

    [DefaultExecutionOrder(10000)]
    public class InputLatch : MonoBehaviour
    {
        void FixedUpdate() => GetComponent<InputBankTest>()?.Latch();
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 forward = Vector3.forward;
        public Transform targetTransform;
        public float turnSpeed = 720f;

        void FixedUpdate()
        {
            Vector3 wanted = new Vector3(moveVector.x, 0f, moveVector.z);
            if (wanted.sqrMagnitude > 0.0001f)
                forward = Vector3.RotateTowards(forward, wanted.normalized, turnSpeed * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(forward);
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public float gravityScale = 1f;
        public float airControl = 0.25f;
        public float acceleration = 80f;
        /// <summary>From the body's centre down to its feet.</summary>
        public float halfHeight = 1f;
        public bool isGrounded { get; private set; }
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        /// <summary>
        /// Ground contact here is one downward ray in the column of the next position, reaching
        /// halfHeight plus the step's drop plus 0.05, and walls never block horizontal movement;
        /// the game's motor moves a capsule through the kinematic controller instead.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var motor = Motor;
            if (motor) motor.ungroundTimer -= dt;
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 wanted = Vector3.ClampMagnitude(new Vector3(moveDirection.x, 0f, moveDirection.z), 1f) * (body ? body.moveSpeed : 0f);
            Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
            horizontal = Vector3.MoveTowards(horizontal, wanted, acceleration * (isGrounded ? 1f : airControl) * dt);
            velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
            if (!isGrounded) velocity += Physics.gravity * gravityScale * dt;
            Vector3 next = transform.position + velocity * dt;
            bool grounded = false;
            if ((!motor || motor.ungroundTimer <= 0f) && velocity.y <= 0f)
            {
                Vector3 origin = new Vector3(next.x, transform.position.y, next.z);
                float reach = halfHeight + Math.Max(0f, transform.position.y - next.y) + 0.05f;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit ground, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && ground.normal.y > 0.5f)
                {
                    next.y = ground.point.y + halfHeight;
                    velocity.y = 0f;
                    grounded = true;
                    if (body) body.jumpCount = 0;
                }
            }
            transform.position = next;
            isGrounded = grounded;
        }
    }
}
