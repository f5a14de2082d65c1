using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Throws a burst of confetti pieces from a point; the scene's one controller holds the piece
    /// prefab. Each piece is pushed along the angle (degrees from up, counter-clockwise) give or
    /// take Spread, with between half and all of the force, and removed after Lifetime.
    /// </summary>
    public class ConfettiEmitterController : MonoBehaviour
    {
        private static ConfettiEmitterController Instance;

        public Rigidbody2D ConfettiPiece;
        public int Count = 40;
        public float Spread = 20f;
        public float Lifetime = 4f;

        private void Awake() => Instance = this;

        public static void Confetti(float angle, float force, Vector3 position)
        {
            if (!Instance)
            {
                Debug.LogWarning("No ConfettiEmitterController in the scene.");
                return;
            }
            for (int i = 0; i < Instance.Count; i++)
            {
                var direction = Quaternion.Euler(0, 0, angle + Random.Range(-Instance.Spread, Instance.Spread)) * Vector3.up;
                var piece = Instantiate(Instance.ConfettiPiece, position, Quaternion.identity, Instance.transform);
                piece.AddForce((Vector2)direction * force * Random.Range(0.5f, 1f));
                Destroy(piece.gameObject, Instance.Lifetime);
            }
        }
    }
}
