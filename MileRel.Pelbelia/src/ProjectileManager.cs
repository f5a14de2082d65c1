using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Keeps every launched projectile under an integer id, advances its timers each frame and ends
    /// it once its duration has elapsed.
    /// </summary>
    public class ProjectileManager : MonoBehaviour
    {
        /// <summary>
        /// To scope to the data that is manipulated in Update so as to not calculate it every frame.
        /// </summary>
        private class ProjectileState
        {
            public float TimeSinceStart;
            public float TimeSinceLastAnimate;
        }

        private static ProjectileManager Instance;

        /// <summary>
        /// Starts at 1 so that 0, which Launch returns when no manager exists, never names a real
        /// projectile.
        /// </summary>
        private int CurrId = 1;

        private Dictionary<int, Projectile> ActiveProjectiles = new Dictionary<int, Projectile>();

        /// <summary>
        /// Values that are updated on update calls. Doing this so as to not add fields to the Projectile class
        /// for how it changes over the course of its lifetime.
        /// </summary>
        private Dictionary<int, ProjectileState> ProjectileProgresses = new Dictionary<int, ProjectileState>();

        private void Awake()
        {
            Instance = this;
        }

        private void FinishAndClearProjectile(int id)
        {
            Projectile projectile = ActiveProjectiles[id];

            // End runs before the entry is removed, so the callback still sees the projectile as
            // active.
            projectile.End?.Invoke();

            ActiveProjectiles.Remove(id);
            ProjectileProgresses.Remove(id);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Iterates over a copy of the keys because finishing a projectile removes it from the
            // dictionary during the loop.
            foreach (int id in ActiveProjectiles.Keys.ToList())
            {
                Projectile projectile = ActiveProjectiles[id];
                ProjectileState progress = ProjectileProgresses[id];

                progress.TimeSinceLastAnimate += dt;
                progress.TimeSinceStart += dt;

                // If duration elapsed, end the projectile.
                if(progress.TimeSinceStart >= projectile.Duration)
                {
                    FinishAndClearProjectile(id);
                }
                // If we should update this one this frame, set the necessary vars and call the update func.
                else if(progress.TimeSinceLastAnimate >= 1f / projectile.Frequency)
                {
                    // Passes normalized progress, for example 0.5 after 1 second of a 2 second
                    // duration.
                    projectile.Updater?.Invoke(progress.TimeSinceStart / projectile.Duration);

                    progress.TimeSinceLastAnimate = 0f;
                }
            }
        }

        /// <summary>
        /// Returns the new projectile's id, or 0 when no manager has woken up.
        /// </summary>
        public static int Launch(Projectile projectile)
        {
            if(Instance != null)
            {
                int id = Instance.CurrId++;

                Instance.ActiveProjectiles.Add(id, projectile);
                Instance.ProjectileProgresses.Add(id, new ProjectileState());

                return id;
            }

            Debug.LogWarning($"Attempted to launch project without {nameof(ProjectileManager)} attached as component.");
            return 0;
        }

        public static void Finish(int id)
        {
            if (Instance == null)
            {
                Debug.LogWarning($"Attempted to finish projectile without {nameof(ProjectileManager)} attached as component.");
                return;
            }

            if (!Instance.ActiveProjectiles.ContainsKey(id))
            {
                Debug.LogWarningFormat($"Can't finish projectile of unfound id {{0}}.", id);
                return;
            }

            Instance.FinishAndClearProjectile(id);
        }

        /// <summary>
        /// An emergency function to clear the scene of all active projectiles, presumably due to some bug
        /// that caused a projectile not to finish or something.
        /// </summary>
        public static void FinishAll()
        {
            if (Instance == null)
            {
                Debug.LogWarning($"Attempted to finish projectile without {nameof(ProjectileManager)} attached as component.");
                return;
            }

            // Copies the keys because each finish removes its entry from the dictionary.
            foreach(int id in Instance.ActiveProjectiles.Keys.ToList())
            {
                Instance.FinishAndClearProjectile(id);
            }
        }
    }
}
