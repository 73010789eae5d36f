/*
 * Mutable per-enemy record with only public fields and no behaviour: scene references, health,
 * reward and contact damage as BigNumber, state flags and timers. Fields without an initialiser
 * start at zero, false or null, while armor, orbitDir and slowFactor start at 1; any code holding
 * an Enemy reference can change any field.
 */
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay {
    public class Enemy {
        public GameObject go;
        public Transform t;
        public MeshFilter filter;
        public int sides;
        public BigNumber hp;
        public BigNumber reward;
        public BigNumber contactDamage;
        public float speed;
        public float radius;
        public float spin;
        public bool alive;
        public int version;
        public int index;
        public bool boss;
        public bool hold;
        public bool armored;
        public float armor = 1f;
        public bool shield;
        public bool eternal;
        public bool minion;
        public int trait;
        public bool auraOn;
        public float noHitT;
        public int elite;
        public float orbitDir = 1f;
        public BigNumber maxHp;
        public float healT;
        public bool mine;
        public float fuse;
        public Enemy mother;
        public int selfHeals;
        public int ranged;
        public float stopDist;
        public float fireT;
        public bool aimShown;
        public float siegeT;
        public float pauseAt;
        public float pauseT;
        public float slowUntil;
        public float slowFactor = 1f;
        public MeshRenderer rend;
        public bool slowTint;
        public Transform labelT;
        public TextMesh label;
        public MeshRenderer labelRenderer;
        public string shown;
    }
}
