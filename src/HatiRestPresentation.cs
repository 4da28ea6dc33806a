/*
 * Draws the dog's rest pose and its sleeping or downed marker each frame. The pose is kept as an
 * int in the dog's ZDO, written only by the owner through SetPose and read in LateUpdate, which
 * passes it to HatiRestRig once the rig has bound to the model's animator. A downed dog gets the
 * minimap death icon as a floating red skull, or a red text label when no such icon is found. A
 * sleeping dog gets a floating Zzz. Both markers bob above the head and turn with the camera.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAICompanion
{
    internal sealed class HatiRestPresentation : MonoBehaviour
    {
        internal const string PoseKey = "aifriend.dog.restPose";
        private CompanionDog dog;
        private Character wolf;
        private Animator animator;
        private readonly HatiRestRig rig = new HatiRestRig();
        private bool discovered, reported;
        private GameObject textObject, skullObject;
        private TextMesh text;
        private SpriteRenderer skull;
        /// <summary>
        /// Time before which FindDeathIcon will not search the minimap icons again, limiting
        /// lookups to once per second until the skull exists.
        /// </summary>
        private float nextIconLookup;

        private void FindDeathIcon()
        {
            if (skull != null || Time.time < nextIconLookup) return;
            nextIconLookup = Time.time + 1f;
            Minimap minimap = Minimap.instance;
            if (minimap == null || minimap.m_icons == null) return;
            foreach (Minimap.SpriteData data in minimap.m_icons)
            {
                if (data.m_name != Minimap.PinType.Death || data.m_icon == null) continue;
                skullObject = new GameObject("Hati downed skull");
                skull = skullObject.AddComponent<SpriteRenderer>();
                skull.sprite = data.m_icon;
                skull.color = new Color(1f, .25f, .2f, 1f);
                skull.sortingOrder = 20;
                float width = data.m_icon.bounds.size.x;
                // Scales the sprite to 0.45 world units wide whatever its size; a zero width
                // leaves the scale at 1.
                skullObject.transform.localScale = Vector3.one * (width > 0f ? .45f / width : 1f);
                skullObject.SetActive(false);
                break;
            }
        }

        internal void SetPose(DogRestPose pose)
        {
            ZDO zdo = dog == null ? GetComponent<CompanionDog>().GetZdo() : dog.GetZdo();
            // Writes only on the owner and only on a change, so repeated calls with the same pose
            // leave the ZDO untouched.
            if (zdo != null && zdo.IsOwner() && zdo.GetInt(PoseKey, 0) != (int)pose)
                zdo.Set(PoseKey, (int)pose);
        }

        private void Awake()
        {
            dog = GetComponent<CompanionDog>();
            wolf = GetComponent<Character>();
        }

        private void Discover()
        {
            if (discovered) return;
            animator = GetComponentInChildren<Animator>();
            if (animator == null || animator.runtimeAnimatorController == null) return;
            // Binding is retried each frame until it succeeds; a failure is logged once and the
            // native animation is left alone.
            discovered = rig.Bind(animator);
            if (!discovered && !reported && Plugin.Instance != null)
            {
                reported = true;
                Plugin.Instance.LogWarning("Hati rest rig unavailable; keeping native visuals.");
            }
        }

        private void LateUpdate()
        {
            if (dog == null || wolf == null) return;
            ZDO zdo = dog.GetZdo();
            if (zdo == null) return;
            Discover();
            bool alive = dog.LifeState == DogLifeState.Alive;
            // A dog that isn't alive always shows Sleeping, whatever pose is stored.
            int pose = alive ? zdo.GetInt(PoseKey, 0) : (int)DogRestPose.Sleeping;
            HatiMount mount = GetComponent<HatiMount>();
            // Hati defends himself even while sitting; keep that presentation authoritative.
            if (alive && (mount != null && mount.IsRidden || wolf.InAttack() || wolf.IsSwimming()))
                pose = (int)DogRestPose.Standing;
            if (discovered) rig.Tick(pose, Time.deltaTime);
            bool downed = dog.LifeState == DogLifeState.Downed;
            if (downed) FindDeathIcon();
            bool showDeathIcon = downed && skull != null;
            // The text shows for a downed dog only when no skull is available, and for a living
            // dog only while it sleeps.
            bool showHover = downed && !showDeathIcon || alive && pose == (int)DogRestPose.Sleeping;
            Vector3 iconPoint = wolf.GetTopPoint() +
                Vector3.up * (.35f + Mathf.Sin(Time.time * 1.5f) * .08f);
            Camera camera = Camera.main;
            if (skullObject != null)
            {
                skullObject.SetActive(showDeathIcon);
                if (showDeathIcon)
                {
                    skullObject.transform.position = iconPoint;
                    if (camera != null) skullObject.transform.rotation = camera.transform.rotation;
                }
            }
            // The text object is created only the first time it is needed, then reused and toggled
            // active each frame.
            if (showHover && textObject == null)
            {
                textObject = new GameObject("Hati sleep Zzz");
                text = textObject.AddComponent<TextMesh>();
                Font font = GUIManager.Instance == null ? null : GUIManager.Instance.AveriaSerif;
                if (font != null)
                {
                    text.font = font;
                    textObject.GetComponent<MeshRenderer>().material = font.material;
                }
                text.text = "Zzz";
                text.fontSize = 40;
                text.characterSize = .06f;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.color = new Color(.9f, .94f, .88f, .9f);
            }
            if (textObject == null) return;
            textObject.SetActive(showHover);
            if (!showHover) return;
            text.text = downed ? "При смерти" : "Zzz";
            text.color = downed ? new Color(1f, .2f, .15f, 1f) : new Color(.9f, .94f, .88f, .9f);
            textObject.transform.position = iconPoint;
            if (camera != null) textObject.transform.rotation = camera.transform.rotation;
        }

        private void OnDisable()
        {
            rig.Reset();
            if (textObject != null) textObject.SetActive(false);
            if (skullObject != null) skullObject.SetActive(false);
        }
        private void OnDestroy()
        {
            rig.Reset();
            // The marker objects are created without a parent, so they are destroyed here rather
            // than along with the dog.
            if (textObject != null) Object.Destroy(textObject);
            if (skullObject != null) Object.Destroy(skullObject);
        }
    }
}
