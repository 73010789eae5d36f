using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // Manual testing only: keeps a swarm of indestructible targets on the map
    // and makes the defenses shoot at the farthest one, so a large battle can be
    // reproduced and measured on demand.
    public class StressMode : MonoBehaviour
    {
        public const int TargetEnemies = 500;

        public bool Active { get; private set; }
        public float AverageFps { get; private set; }

        float elapsed;
        int frames;

        // vSync and the frame-rate target are global rendering state: the test
        // turns them off so the real frame time shows instead of being hidden
        // behind the display's refresh.
        int savedVSync;

        public void Toggle()
        {
            // The flag flips first, and each branch below is chosen by the new value.
            Active = !Active;

            var spawner = WaveSpawner.Instance;
            var hub = BaseController.Instance;
            if (Active)
            {
                spawner.Running = false;
                hub.Invulnerable = true;
                EnemyManager.Instance.ClearAll();
                ProjectileManager.Instance.ClearAll();
                ProjectileManager.Instance.Speed = 1.2f;
                // The player's vSync is saved before it is zeroed so that turning the test off can
                // restore it.
                savedVSync = QualitySettings.vSyncCount;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                elapsed = 0f;
                frames = 0;
            }
            else
            {
                spawner.Running = true;
                hub.Invulnerable = false;
                ProjectileManager.Instance.Speed = 9f;
                QualitySettings.vSyncCount = savedVSync;
                EnemyManager.Instance.ClearAll();
                ProjectileManager.Instance.ClearAll();
                // HP is restored before the new wave, so play resumes at full health.
                hub.ResetHp();
                spawner.StartWave();
            }

            // Cannons fire almost without cooldown at the farthest target with a
            // long range, so the swarm keeps many projectiles in flight.
            foreach (var cannon in FindObjectsByType<Cannon>(FindObjectsSortMode.None))
            {
                if (Active)
                {
                    // Turning the test off sets these back to 0.5, 0 and false.
                    cannon.Cooldown = 0.004f;
                    Cannon.RangeOverride = 25f;
                    cannon.TargetFarthest = true;
                }
                else
                {
                    cannon.Cooldown = 0.5f;
                    Cannon.RangeOverride = 0f;
                    cannon.TargetFarthest = false;
                }
            }
        }

        void Update()
        {
            if (!Active) return;

            var enemies = EnemyManager.Instance;
            int wave = GameState.Instance.Wave;
            // At most 50 spawns per frame, so refilling to 500 takes about ten frames instead of
            // one long stall.
            int guard = 0;
            while (enemies.Active.Count < TargetEnemies && guard++ < 50)
            {
                // The integer Random.Range excludes its maximum, so the sides run from 3 to 6.
                var enemy = WaveSpawner.SpawnAtRing(wave, Random.Range(3, 7), null, 1f, 1f, 1f, 1f);
                // 1e30 HP keeps the targets alive for any practical test length.
                enemy.hp = new BigNumber(1e30);
            }

            // Unscaled time keeps the time scale from skewing the measurement.
            elapsed += Time.unscaledDeltaTime;
            frames++;
            if (elapsed >= 5f)
            {
                // This averages the whole window. For example, 300 frames over 5.0 s gives 60 fps.
                AverageFps = frames / elapsed;
                Debug.Log($"[Stress] fps={AverageFps:0.0} enemigos={enemies.Active.Count} proyectiles={ProjectileManager.Instance.Active.Count} " +
                          $"cpu(enemigos)={enemies.UpdateMs:0.00}ms cpu(proyectiles)={ProjectileManager.Instance.UpdateMs:0.00}ms");
                elapsed = 0f;
                frames = 0;
            }
        }
    }
}
