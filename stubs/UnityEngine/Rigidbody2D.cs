// Stand-in for Unity's 2D rigidbodies and joints written for this build: no simulation runs; they keep
// the state the code sets, and a force changes the velocity as one fixed step would.
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }

        public void AddForce(Vector2 force)
        {
            if (bodyType == RigidbodyType2D.Dynamic && mass > 0) linearVelocity += force / mass * Time.fixedDeltaTime;
        }
    }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
    }

    public class RelativeJoint2D : Joint2D
    {
        public bool autoConfigureOffset { get; set; } = true;
        public float maxForce { get; set; } = 10000f;
        public float maxTorque { get; set; } = 10000f;
        public float correctionScale { get; set; } = 0.3f;
        public Vector2 linearOffset { get; set; }
        public float angularOffset { get; set; }
    }
}

namespace UnityEngine.U2D
{
    // Stand-in for Unity's sprite atlas: a named set of sprites.
    public class SpriteAtlas : Object
    {
        public Sprite[] sprites = new Sprite[0];
        public int spriteCount => sprites.Length;
        public Sprite GetSprite(string name) => System.Array.Find(sprites, s => s != null && s.name == name);
        public int GetSprites(Sprite[] result) { System.Array.Copy(sprites, result, System.Math.Min(result.Length, sprites.Length)); return sprites.Length; }
    }
}
