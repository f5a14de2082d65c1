/*
 * A single key prompt that moves along its own right axis and is judged by LabGameController. The
 * direction setter rotates it so its right axis points that way and picks the one input action
 * that passes it. Entering a trigger marks it as in range. When polled, the matching press while
 * in range passes it, and any other direction press fails it, as does leaving the trigger without
 * passing. A pass destroys the arrow at once, while a fail fades it out first.
 */
using System.Linq;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

using ActionSystem;
using MileRel.Pelbelia.InputManager;
using MileRel.Extensions.GameObject;

namespace MileRel.Pelbelia.Scenes.TwilightLabGame
{
    public class QTEArrow : MonoBehaviour
    {
        public enum Direction
        {
            Up,
            Down,
            Left,
            Right,
        }

        /// <summary>
        /// The direction of input necessary to pass this key.
        /// </summary>
        public Direction KeyDirection
        {
            get { return _KeyDirection; }
            set
            {
                _KeyDirection = value;
                SetDirection(_KeyDirection);
            }
        }
        /// <summary>
        /// If the reticle is touching the key
        /// </summary>
        public bool Colliding { get; private set; }
        
        public SpriteRenderer? ColoredSprite;
        
        /// <summary>
        /// How quickly the key will move to the left.
        /// </summary>
        public float MoveSpeed = 10;

        private Direction _KeyDirection = Direction.Right;
    
        private ArrowState State = ArrowState.Waiting;
    
        // Inputs
        public Color ReadyColor = Color.blue;

        /// <summary>
        /// Shared actions from the Player map of the input singleton, read each frame through
        /// WasPerformedThisFrame.
        /// </summary>
        private InputAction Up;
        private InputAction Down;
        private InputAction Left;
        private InputAction Right;

        private InputAction ValidInput;
        private InputAction[] AllInput;

        /// <summary>
        /// The rotation matches the direction, so transform.right points up, down, left or right,
        /// which is also the way Update moves the arrow.
        /// </summary>
        private void SetDirection(Direction dir)
        {
            switch (dir)
            {
                case Direction.Up:
                    transform.localEulerAngles = new Vector3(0, 0, 90);
                    ValidInput = Up;
                    break;
                case Direction.Down:
                    transform.localEulerAngles = new Vector3(0, 0, -90);
                    ValidInput = Down;
                    break;
                case Direction.Left:
                    transform.localEulerAngles = new Vector3(0, 0, 180);
                    ValidInput = Left;
                    break;
                case Direction.Right:
                    transform.localEulerAngles = new Vector3(0, 0, 0);
                    ValidInput = Right;
                    break;
            }
        }

        void Awake()
        {
            // Init inputs
            var map = PelbeliaInputActions.Instance.Player;
            Up = map.Up;
            Down = map.Down;
            Left = map.Left;
            Right = map.Right;
            AllInput = new[] {Up, Down, Left, Right};
            
            // Set the direction on Awake instead of on set because if it's set via prefab, the property setter does not get called
            SetDirection(KeyDirection);
        }

        void Update()
        {
            // smoothDeltaTime keeps the movement steady when frame times jitter.
            transform.position += transform.right * (MoveSpeed * Time.smoothDeltaTime);
        }

        /// <summary>
        /// On entering any trigger collider, the arrow turns the ready colour and counts as in
        /// range.
        /// </summary>
        void OnTriggerEnter2D(Collider2D collision)
        {
            ColoredSprite!.color = ReadyColor;
            Colliding = true;
        }

        /// <summary>
        /// Changes based on state
        /// </summary>
        public void CheckState()
        {
            if (!ColoredSprite!.isVisible)
            {
                return;
            }
            if (Colliding && ValidInput.WasPerformedThisFrame())
            {
                Pass();
            } else if (AllInput.Any(i => i.WasPerformedThisFrame()))
            {
                Fail();
            }
        }

        /// <summary>
        /// Leaving the trigger without a pass fails the arrow. Fail returns at once if the arrow
        /// has already failed, so an arrow cleared by DestroyButton sends nothing.
        /// </summary>
        void OnTriggerExit2D(Collider2D collision)
        {
            Colliding = false;
            if (State != ArrowState.Passed)
            {
                Fail();
            }
        }

        #region State Control
        
        public enum ArrowState
        {
            Waiting,
            Passed,
            Failed,
        }
        
        
        void Pass()
        {
            // Only a waiting arrow passes and Fail is guarded by State, so each arrow sends at
            // most one Passed or Failed event.
            if (State != ArrowState.Waiting) return;

            State = ArrowState.Passed;
            EventSystem.DispatchEvent(gameObject, "Passed");
            gameObject.Destroy();
        }

        /// <summary>
        /// Turns black, shakes the screen and sends "Failed" before fading out. DestroyButton sets
        /// State to Failed, which makes any later call return early.
        /// </summary>
        void Fail()
        {
            if (State == ArrowState.Failed) return;
            
            ColoredSprite!.color = Color.black;
            EventSystem.DispatchEvent(GameSession.Game.GameSession, "ScreenShake", new ShakeOnEvent.ShakeEvent(0.33f, 0.5f, "both"));
            EventSystem.DispatchEvent(gameObject, "Failed");
            DestroyButton();
        }

        /// <summary>
        /// Also used directly by EndQTE to clear arrows without an event. It fades the colour to
        /// clear over 0.33 seconds and then destroys the object.
        /// </summary>
        public void DestroyButton()
        {
            State = ArrowState.Failed;

            ColoredSprite!.color = Color.black;
            var actionSequence = this.GetActions().Sequence();
            actionSequence.Property(ColoredSprite.GetProperty(o => o.color), Color.clear, 0.33);
            actionSequence.Call(Destroy, gameObject);
        }

        #endregion State Control

    }
}
