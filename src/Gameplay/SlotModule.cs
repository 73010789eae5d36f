using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // Shared state and behaviour of the six module types. A module sits on one
    // discrete ring slot and has its own synergy to each of its two adjacent
    // slots.
    public abstract class SlotModule : MonoBehaviour
    {
        public const int CampaignMaxLevel = 100;

        public int Slot { get; private set; }
        public Vector2 LocalPosition { get; private set; }
        public float Outward { get; private set; }
        public abstract ModuleType Type { get; }

        /// Where the OBJECT points, not the slot it stands on. Outward is the
        /// slot's angle and is fixed, but the parent this module sits on turns,
        /// and anything that reads which way this is pointing has to follow that.
        public float VisualOutward
        {
            get
            {
                var p = transform.parent;
                // localEulerAngles.z is given in 0..360, so the sum can pass 360. For example, 350
                // + 20 = 370. Readers must treat it as an angle, not a range-checked value.
                return p == null ? Outward : Outward + p.localEulerAngles.z;
            }
        }
        public int Lvl { get; private set; }
        protected int Level => Lvl;

        public BigNumber Paid;

        public void RestoreLevel(int level, BigNumber paid)
        {
            // Negative levels are raised to 0. Paid is stored as given.
            Lvl = Mathf.Max(0, level);
            Paid = paid;
        }
        public BigNumber NextUpgradeCost => Economy.UpgradeCost(Type, Lvl);
        /// <summary>
        /// Endless mode has no level cap.
        /// </summary>
        public bool AtMaxLevel => !GameModes.IsEndless && Lvl >= CampaignMaxLevel;

        public bool TryUpgrade()
        {
            if (AtMaxLevel) return false;
            var gs = GameState.Instance;
            // The cost is read before Lvl changes, so the price paid is the one for the current
            // level.
            var cost = NextUpgradeCost;
            // Without a GameState, or if the spend fails, neither the level nor Paid changes.
            if (gs == null || !gs.TrySpend(cost)) return false;
            Lvl++;
            Paid += cost;
            Audio.Sfx.PlayGame(Audio.SfxId.Upgrade, 0.45f);
            // The level changed, so synergies are recomputed through the single refresh path.
            if (BaseController.Instance != null) BaseController.Instance.RefreshSectors();
            return true;
        }

        public SynergyStats Syn { get; private set; } = SynergyStats.None;

        protected abstract void Build();

        protected static Vector2 Dir(float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        // Disabled by an enemy that ran into it; this flag only says what a
        // module does about it. The module shrinks while jammed.
        public bool Jammed { get; private set; }

        public void SetJammed(bool jammed)
        {
            // Repeating the current state does nothing, so RefreshSectors and OnJammed run only on
            // a real change.
            if (Jammed == jammed) return;
            Jammed = jammed;
            // Disabling the component stops its Update while jammed.
            enabled = !jammed;
            // Not SetActive(false): that would also hide the border sector this
            // slot is drawing, which is meant to stay visible whether or not the
            // module works.
            transform.localScale = jammed ? new Vector3(0.7f, 0.7f, 1f) : Vector3.one;
            if (BaseController.Instance != null) BaseController.Instance.RefreshSectors();
            OnJammed(jammed);
        }

        // Each type installs and removes its own action area. The jam only
        // disables this behaviour, so without these hooks a module would keep
        // an area on the ground after it had stopped working.
        protected virtual void OnJammed(bool jammed) { }

        public void Place(int slot, Vector2 localPosition, float outwardDegrees)
        {
            Slot = slot;
            LocalPosition = localPosition;
            Outward = outwardDegrees;
            // Slot, position and Outward are set before Build because Build reads Outward.
            transform.localPosition = localPosition;
            Build();
        }

        // Changing the slot count re-spaces the same slots, so the object has to
        // move and its arc has to be rebuilt to match.
        public void Reposition(int slot, Vector2 localPosition, float outwardDegrees)
        {
            // Destroy only takes effect at the end of the frame, so the old
            // children are deactivated first to leave the render set at once.
            var doomed = new System.Collections.Generic.List<GameObject>();
            foreach (Transform child in transform) doomed.Add(child.gameObject);
            foreach (var child in doomed)
            {
                child.SetActive(false);
                Destroy(child);
            }
            // The child list was taken before this call, so only the old children are destroyed
            // and the ones Build adds survive.
            Place(slot, localPosition, outwardDegrees);
        }

        public void SetSynergy(SynergyStats s)
        {
            // Syn is stored before the hook so overrides read the new value.
            Syn = s;
            OnSynergyChanged();
        }

        protected virtual void OnSynergyChanged() { }

        public string Describe() => Type + " nivel " + Lvl + " | " + Syn;
    }
}
