/*
 * Poses a wolf-style skeleton sitting or lying by sampling the idle clip at time zero, then
 * lowering and tilting the body, bending neck and head, and pulling each leg back toward its
 * sampled paw position with a small rotation solver. Bind must succeed before Tick does anything,
 * and it caches every bone under CG for a snapshot. Tick records each bone's local transform right
 * after sampling. Reset restores that snapshot and zeroes the blend weights, and Tick calls it
 * itself when the pose is Standing.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal sealed class HatiRestRig
    {
        private readonly Vector3[] paws = new Vector3[4];
        private Animator animator;
        private AnimationClip idle;
        private Transform model, cg, neck, head;
        private Transform[] bones;
        private Vector3[] positions;
        private Quaternion[] rotations;
        private Transform[][] legs;
        private bool applied;
        private float sitting, lying;
        /// <summary>
        /// Fails without touching earlier bindings unless the CG root, all four leg chains (four
        /// bones on rear legs, three on front) and a clip named C_Idle01 are found; neck and head
        /// are optional.
        /// </summary>
        internal bool Bind(Animator source)
        {
            if (source == null || source.runtimeAnimatorController == null) return false;
            Transform root = source.transform.Find("CG") ?? source.transform.Find("WolfSmooth/CG");
            if (root == null) return false;
            string core = "Pelvis/Spine/";
            Transform rearLeft = root.Find(core + "L Thigh"), rearRight = root.Find(core + "R Thigh");
            Transform frontLeft = root.Find(core + "Spine1/Spine2/Neck/L Clavicle/L UpperArm");
            Transform frontRight = root.Find(core + "Spine1/Spine2/Neck/R Clavicle/R UpperArm");
            if (rearLeft == null || rearRight == null || frontLeft == null || frontRight == null) return false;
            Transform[][] found = new[] {
                new[] { rearLeft, rearLeft.Find("L Calf"), rearLeft.Find("L Calf/L HorseLink"), rearLeft.Find("L Calf/L HorseLink/L Foot") },
                new[] { rearRight, rearRight.Find("R Calf"), rearRight.Find("R Calf/R HorseLink"), rearRight.Find("R Calf/R HorseLink/R Foot") },
                new[] { frontLeft, frontLeft.Find("L Forearm"), frontLeft.Find("L Forearm/L Hand") },
                new[] { frontRight, frontRight.Find("R Forearm"), frontRight.Find("R Forearm/R Hand") }
            };
            foreach (Transform[] chain in found) foreach (Transform bone in chain) if (bone == null) return false;
            AnimationClip match = null;
            foreach (AnimationClip clip in source.runtimeAnimatorController.animationClips)
                if (clip != null && clip.name == "C_Idle01") { match = clip; break; }
            if (match == null) return false;
            animator = source; idle = match; cg = root; model = cg.parent; legs = found;
            neck = root.Find(core + "Spine1/Spine2/Neck"); head = neck == null ? null : neck.Find("Head");
            // Snapshot arrays are sized to every transform under CG, inactive ones included, so
            // Reset can restore the whole skeleton by index.
            bones = cg.GetComponentsInChildren<Transform>(true);
            positions = new Vector3[bones.Length]; rotations = new Quaternion[bones.Length];
            return true;
        }
        internal bool Tick(int pose, float dt)
        {
            if (pose == (int)DogRestPose.Standing) { Reset(); return false; }
            if (animator == null || cg == null || idle == null) return false;
            // Each weight moves toward 1 for its own pose and toward 0 otherwise at 1/0.7 per
            // second, so a full blend takes 0.7 seconds; negative dt counts as zero.
            sitting = Mathf.MoveTowards(sitting, pose == (int)DogRestPose.Sitting ? 1f : 0f, Mathf.Max(0, dt) / 0.7f);
            lying = Mathf.MoveTowards(lying, pose == (int)DogRestPose.Sleeping ? 1f : 0f, Mathf.Max(0, dt) / 0.7f);
            Vector3 position = animator.transform.localPosition;
            Quaternion rotation = animator.transform.localRotation;
            Vector3 scale = animator.transform.localScale;
            // Sampling writes the clip onto the whole object, including the animator's own
            // transform, so its local position, rotation and scale are saved before and put back
            // after.
            idle.SampleAnimation(animator.gameObject, 0f);
            animator.transform.localPosition = position;
            animator.transform.localRotation = rotation;
            animator.transform.localScale = scale;
            for (int i = 0; i < bones.Length; i++) { positions[i] = bones[i].localPosition; rotations[i] = bones[i].localRotation; }
            applied = true;
            // Paw positions are read after sampling but before the body moves, so the solver keeps
            // feet near where the idle pose placed them.
            for (int i = 0; i < 4; i++) paws[i] = legs[i][legs[i].Length - 1].position;
            // Fully lying lowers CG by 0.40 units and fully sitting by 0.22; sitting also pitches
            // the body up to 18 degrees about the model's right axis.
            cg.localPosition += Vector3.down * (0.22f * sitting + 0.40f * lying);
            cg.rotation = Quaternion.AngleAxis(-18f * sitting, model.right) * cg.rotation;
            if (neck != null) neck.rotation = Quaternion.AngleAxis(28f * lying, model.right) * neck.rotation;
            if (head != null) head.rotation = Quaternion.AngleAxis(-10f * lying, model.right) * head.rotation;
            for (int i = 0; i < 4; i++)
            {
                // Indices 0 and 1 are the rear legs and 2 and 3 the front, in Bind's order; e.g. a
                // fully sitting rear paw shifts 0.12 along model forward, a fully lying front paw
                // 0.23.
                float back = i < 2 ? 0.12f * sitting + 0.10f * lying : 0.02f * sitting + 0.23f * lying;
                Vector3 target = paws[i] + model.TransformVector(new Vector3(0, 0, back));
                // The upper bone is swung up to 45 degrees when lying or 25 when sitting before
                // the solver bends the rest of the chain.
                legs[i][0].rotation = Quaternion.AngleAxis(45f * lying + 25f * sitting, model.right) * legs[i][0].rotation;
                Solve(legs[i], target);
            }
            return true;
        }
        /// <summary>
        /// Cyclic coordinate descent: for up to 8 rounds, from the joint nearest the end back to
        /// the root, each joint turns so the end points at the target; it stops within 0.01 units
        /// and skips a joint when either direction is nearly zero length.
        /// </summary>
        private static void Solve(Transform[] chain, Vector3 target)
        {
            Transform end = chain[chain.Length - 1];
            for (int round = 0; round < 8; round++)
            {
                if ((end.position - target).sqrMagnitude < .0001f) return;
                for (int i = chain.Length - 2; i >= 0; i--)
                {
                    Vector3 from = end.position - chain[i].position, to = target - chain[i].position;
                    if (from.sqrMagnitude < .000001f || to.sqrMagnitude < .000001f) continue;
                    chain[i].rotation = Quaternion.FromToRotation(from, to) * chain[i].rotation;
                }
            }
        }
        /// <summary>
        /// Restores only when a snapshot was taken, skipping destroyed bones, then clears the
        /// weights so the next rest pose blends in from zero.
        /// </summary>
        internal void Reset()
        {
            if (applied && bones != null) for (int i = 0; i < bones.Length; i++) if (bones[i] != null)
                { bones[i].localPosition = positions[i]; bones[i].localRotation = rotations[i]; }
            applied = false; sitting = lying = 0f;
        }
    }
}
