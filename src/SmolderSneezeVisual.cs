/*
 * Drives the sneeze ball's look from its own motion. After movement code has placed the object
 * each frame, it measures the displacement and rolls the three inner cores as if the ball were
 * rolling along the ground. A bounce is detected when the measured vertical speed flips upward,
 * and that triggers a short squash on top of a constant flap in the cores' scale.
 */
using RoR2;
using UnityEngine;

namespace Solvavan.Smolder
{
    [DefaultExecutionOrder(100)]
    public sealed class SmolderSneezeVisual : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A core that Start can't find by name stays null and is skipped.
        /// </summary>
        readonly Transform[] cores = new Transform[3];
        Quaternion roll = Quaternion.identity;
        Vector3 previous;
        float age;
        float previousVerticalSpeed;
        float contact;
        void Start()
        {
            cores[0] = transform.Find("Bubble_Interior1");
            cores[1] = transform.Find("Bubble_Interior");
            cores[2] = transform.Find("Bubble_SpawnNoisePan");
            previous = transform.position;
        }

        // Ordered after motion. The outer shell keeps its translation; only the nested cores
        // receive the rolls and the flap/squash.
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0.0f) return;
            age += dt;
            Vector3 displacement = transform.position - previous;
            float vertical = displacement.y / dt;
            Vector3 horizontal = Vector3.ProjectOnPlane(displacement, Vector3.up);
            // Steps of 10 units or more are treated as jumps and add no roll.
            if (horizontal.sqrMagnitude > 1e-6f && horizontal.magnitude < 10.0f)
            {
                Vector3 axis = Vector3.Cross(Vector3.up, horizontal.normalized);
                float renderScale = Mathf.Max(0.1f, transform.lossyScale.x);
                // The roll angle is distance over scale: 0.5 units moved at scale 0.5 turns the
                // cores 1 radian, about 57 degrees.
                roll = Quaternion.AngleAxis(horizontal.magnitude / renderScale * Mathf.Rad2Deg, axis) * roll;
            }

            // A contact is a flip from falling faster than 0.3 to rising faster than 0.6 units/s,
            // and it is ignored during the first 0.1 s.
            if (age > 0.1f && vertical > 0.6f && previousVerticalSpeed < -0.3f) contact = 1f;
            previousVerticalSpeed = vertical;
            previous = transform.position;
            // contact fades from 1 to 0 in about 0.17 s.
            contact = Mathf.Max(0.0f, contact - dt * 6.0f);

            float flap = Mathf.Sin(age * 15.0f) * 0.025f;
            // At full contact x and z widen by 8% and y shrinks by 12%; the flap adds up to 2.5%,
            // opposite on y.
            Vector3 scale = new Vector3(
                1.0f + contact * 0.08f + flap,
                1.0f - contact * 0.12f - flap,
                1.0f + contact * 0.08f + flap);
            for (int i = 0; i < cores.Length; i++)
            {
                if (cores[i] == null) continue;
                // The middle core spins the other way, and 37-degree z offsets per index keep the
                // cores out of step.
                float direction = i == 1 ? -1.0f : 1.0f;
                cores[i].rotation = roll * Quaternion.Euler(
                    age * 12.0f * direction,
                    age * 18.0f * direction,
                    i * 37.0f);
                cores[i].localScale = scale;
            }
        }
    }
}
