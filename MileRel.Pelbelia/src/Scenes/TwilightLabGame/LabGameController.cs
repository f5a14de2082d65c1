/*
 * Runs a timed arrow-key minigame on a two-handle progress slider. The "QTEStart" event starts two
 * coroutines: one spawns random arrow patterns from the list built in Start, and the other starts
 * raising the slider's minimum after ten seconds. Each frame, Update drains the maximum, polls
 * only the oldest queued arrow, and ends the run when the maximum falls to the minimum. Arrow
 * "Passed" and "Failed" events move the maximum up or down and dequeue an arrow. EndQTE stops
 * spawning, clears the remaining arrows, reports analytics and dispatches the result events, while
 * the post-process profile is swapped in only while the component is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.UI;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.Rendering.PostProcessing;
using Random = UnityEngine.Random;

namespace MileRel.Pelbelia.Scenes.TwilightLabGame
{
    public class LabGameController : MonoBehaviour
    {
        private Camera MainCamera;
        private PostProcessVolume PostProcess;
        
        /// <summary>
        /// Holds arrows in spawn order; only the front arrow is polled, and the pass and fail
        /// handlers remove it.
        /// </summary>
        private Queue<QTEArrow> ArrowQueue = new();
        /// <summary>
        /// Seconds before the next pattern. Each pattern sets this for the gap after itself, and
        /// SpawnPatterns scales it by GetEscapeScalar.
        /// </summary>
        private float TimeBetweenPatterns = 1f;
        private List<Action> PatternList = new ();
        /// <summary>
        /// Static, so the count carries across controller instances for the life of the game. The
        /// start event reports the value before the increment, and the end event reports the value
        /// after it.
        /// </summary>
        private static int TimesAttempted = 0;
        private const string LevelName = "TwilightLabQTE"; 
        
        public PostProcessProfile PostProcessProfile;
        public QTEArrow? QTEArrowPrefab;
        public MinMaxSlider? ProgressSlider;
        public GameObject? Reticle;
        
        /// <summary>
        /// Gates Update, SpawnKey and both coroutine loops; OnQTEStart sets it to true and EndQTE
        /// sets it to false.
        /// </summary>
        private bool Running = false;
        const float DefaultOffset = 25;
        const float KeyDistance = 5;
        const float IconMoveSpeed = 0.0345f; // Full bar in 20 seconds, with 5 seconds padding for success
        
        private float ElapsedDuration;
        private int SucceededArrows;
        private int FailedArrows;
        
        void Awake()
        {
            MainCamera = Camera.main;
            PostProcess = MainCamera.gameObject.GetComponent<PostProcessVolume>();
            
            EventSystem.Connect(gameObject, "QTEStart", OnQTEStart);
        }

        private void OnQTEStart(EventData obj)
        {
            // Start spawning patterns
            Running = true;
            StartCoroutine(SpawnPatterns());
            StartCoroutine(TentacleMoving());

            Dictionary<string, object> analyticsData = new()
            {
                {"version", GameGlobals.CurrentVersion },
                {"times_attempted", TimesAttempted },
            };

            Analytics.CustomEvent("Lab_QTE_Start", analyticsData);

            // Incremented after the start event is sent, so the first attempt reports 0 at start
            // and 1 at the end.
            TimesAttempted++;
            ElapsedDuration = 0;
            SucceededArrows = 0;
            FailedArrows = 0;
        }

        /// <summary>
        /// Each pattern spawns its arrows immediately and sets the wait that follows it: a single
        /// key waits 0.66 s, chains and loops wait 2 s, and the fixed two-key loop waits 1.5 s.
        /// </summary>
        void Start()
        {
            // Add default patterns to list
            PatternList.Add(() =>
            {
                SpawnKey(GetRandomDir());
                TimeBetweenPatterns = 0.66f;
            });
            
            PatternList.Add(() =>
            {
                var count = Random.Range(2, 5);
                SpawnChain(GetRandomDir(), count);
                TimeBetweenPatterns = 2f;
            });
            
            PatternList.Add(() =>
            {
                int count = Random.Range(2, 3);
                SpawnRandomChain(count);
                TimeBetweenPatterns = 2f;
            });

            PatternList.Add(() =>
            {
                int count = Random.Range(2, 3);
                SpawnLoop(GetRandomDir(), count, Random.Range(0f, 1f) >= 0.5f);
                TimeBetweenPatterns = 2f;
            });

            PatternList.Add(() =>
            {
                SpawnLoop(GetRandomDir(), 2, Random.Range(0f, 1f) >= 0.5f);
                TimeBetweenPatterns = 1.5f;
            });
        }

        private Action GetRandomPattern()
        {
            return PatternList[Random.Range(0, PatternList.Count)];
        }
        
        /// <summary>
        /// Waits half a second, then runs one random pattern per cycle until Running is cleared. A
        /// stop is only noticed at the next loop check, but SpawnKey already ignores calls once the
        /// run has ended.
        /// </summary>
        IEnumerator SpawnPatterns()
        {
            yield return new WaitForSeconds(.5f);
            while (Running)
            {
                GetRandomPattern().Invoke();
                yield return new WaitForSeconds(TimeBetweenPatterns * GetEscapeScalar());
            }
        }

        /// <summary>
        /// Shrinks the wait between patterns as the handles close in. A gap of 0.3 or more gives
        /// 1.0, a gap of 0.15 gives 0.6 + 0.4 times 0.5 = 0.8, and touching handles give 0.6.
        /// </summary>
        float GetEscapeScalar()
        {
            return .6f + .4f * Mathf.Clamp01((ProgressSlider!.MaxHandleValue - ProgressSlider.MinHandleValue) / .3f);
        }

        /// <summary>
        /// After ten seconds, if the run is still going, this shakes the screen, announces the
        /// tentacle and then raises the minimum at half the rate Update lowers the maximum. From
        /// then on the gap closes 1.5 times as fast.
        /// </summary>
        IEnumerator TentacleMoving()
        {
            yield return new WaitForSeconds(10);
            // Bring tentacle loser out
            if (!Running)
            {
                yield break;
            }
            EventSystem.DispatchEvent(GameSession.Game.GameSession, "ScreenShake",
                new ShakeOnEvent.ShakeEvent(0.5f, 0.8f, "both"));
            EventSystem.DispatchEvent(gameObject, "TentacleMove");
            
            while (Running)
            {
                ProgressSlider!.MinHandleValue += IconMoveSpeed / 2 * Time.deltaTime;
                yield return null;
            }
        }

        private void OnEnable()
        {
            // Run post process
            PostProcess.profile = PostProcessProfile;
        }

        /// <summary>
        /// Returns early while not running or while a save is loading, so neither the drain nor the
        /// elapsed time advances in those frames.
        /// </summary>
        void Update()
        {
            if (!Running || SaveGameManager.LoadingGame) return;
            
            ProgressSlider!.MaxHandleValue -= IconMoveSpeed * Time.deltaTime;
            ElapsedDuration += Time.deltaTime;

            // Only the oldest arrow reads input, so a press is judged against a single arrow each
            // frame.
            if (ArrowQueue.Count > 0)
            {
                ArrowQueue.Peek().CheckState();
            }
            
            // Slightly off min value b/c floats
            if (ProgressSlider!.MaxHandleValue <= (ProgressSlider!.MinHandleValue + .015f))
            {
                EndQTE(false);
            }
        }

        // Unload
        private void OnDisable()
        {
            PostProcess.profile = null;
        }

        /// <summary>
        /// Casts 0 to 3 onto Up, Down, Left and Right in declaration order; the int overload of
        /// Random.Range excludes the upper bound of 4.
        /// </summary>
        private QTEArrow.Direction GetRandomDir()
        {
            return (QTEArrow.Direction)Random.Range(0,  4);
        }

        /// <summary>
        /// The arrow is placed on the reticle, rotated by its direction, then pushed positionOffset
        /// units back along its own right axis. QTEArrow moves along that axis, so the arrow
        /// travels forward into the reticle. Its speed grows by 25 per unit of the slider maximum,
        /// for example by 12.5 at 0.5.
        /// </summary>
        private void SpawnKey(QTEArrow.Direction dir, float positionOffset = DefaultOffset)
        {
            if (!Running) return;
            
            GameObject obj = Instantiate(QTEArrowPrefab!.gameObject, transform);
            QTEArrow component = obj.GetComponent<QTEArrow>();
            component.transform.position = new Vector3(Reticle!.transform.position.x, Reticle.transform.position.y, transform.position.z - 10);
            component.KeyDirection = dir;
            component.MoveSpeed += DefaultOffset * ProgressSlider!.MaxHandleValue; // To make a bit harder as the icon has progressed
            component.transform.position += -component.transform.right * positionOffset;

            // Connect the handlers
            EventSystem.Connect(component.gameObject, "Passed", OnKeySuccess);
            EventSystem.Connect(component.gameObject, "Failed", OnKeyFailure);
            ArrowQueue.Enqueue(component);
        }

        /// <summary>
        /// A pass raises the maximum by 0.06 and a fail lowers it by 0.04. Only a pass can end the
        /// run as a success, once the maximum reaches 1.
        /// </summary>
        private void OnKeySuccess(EventData data)
        {
            ProgressSlider!.MaxHandleValue += 0.06f;
            ArrowQueue.Dequeue(); // Remove this key so we check the "next" key on next frame

            SucceededArrows++;
            
            EventSystem.DispatchEvent(gameObject, "KeyPassed");

            if (ProgressSlider!.MaxHandleValue >= 1)
            {
                EndQTE(true);
            }
        }

        private void OnKeyFailure(EventData data)
        {
            ProgressSlider!.MaxHandleValue -= 0.04f;
            ArrowQueue.Dequeue(); // Remove this key so we check the "next" key on next frame
            FailedArrows++;

            EventSystem.DispatchEvent(gameObject, "KeyFailed");
        }

        /// <summary>
        /// Analytics data is captured before anything is cleared. Clearing Running stops Update,
        /// the spawner and the tentacle loop. Remaining arrows go through DestroyButton, which
        /// marks them failed without sending "Failed", so the counts and the slider no longer
        /// change.
        /// </summary>
        private void EndQTE(bool success)
        {
            var analyticsData = new Dictionary<string, object>
            {
                { "version", GameGlobals.CurrentVersion },
                {"time_elapsed", ElapsedDuration },
                {"arrows_passed", SucceededArrows },
                {"arrows_failed", FailedArrows },
                {"times_attempted", TimesAttempted },
            };
            
            Running = false;
            while (ArrowQueue.Count > 0)
            {
                ArrowQueue.Dequeue().DestroyButton();
            }

            if (success)
            {
                EventSystem.DispatchEvent(gameObject, "QTESuccess");
                Analytics.CustomEvent("Lab_QTE_Success", analyticsData);

            } else
            {
                ProgressSlider!.MaxHandleValue = ProgressSlider.MinHandleValue + 0.015f;  // Give Nola a second chance.
                EventSystem.DispatchEvent(gameObject, "QTEFailure");
                Analytics.CustomEvent("Lab_QTE_Fail", analyticsData);
            }
            
            EventSystem.DispatchEvent(gameObject, "QTEFinished");
        }

        #region Patterns
        
        /// <summary>
        /// Repeats the same direction, spacing keys 5 units apart: offsets of 25, 30 and 35 for a
        /// count of 3.
        /// </summary>
        private void SpawnChain(QTEArrow.Direction dir, int count = 3)
        {
            for (int i = 0; i < count; i++)
            {
                SpawnKey(dir, DefaultOffset + (i * KeyDistance));
            }
        }

        /// <summary>
        /// Uses random directions spaced 7.5 units apart, giving offsets of 25, 32.5 and 40.
        /// </summary>
        private void SpawnRandomChain(int count = 3)
        {
            for (int i = 0; i < count; i++)
            {
                SpawnKey(GetRandomDir(), DefaultOffset + (i * KeyDistance * 1.5f));
            }
        }

        /// <summary>
        /// Steps through the direction enum by one per key and wraps at both ends. Starting at Left
        /// with a count of 3 gives Left, Right, Up; reversed, it gives Left, Down, Up.
        /// </summary>
        private void SpawnLoop(QTEArrow.Direction startDir, int count = 3, bool reverse = false)
        {
            for (int i = 0; i < count; i++)
            {
                SpawnKey(startDir, DefaultOffset + (i * KeyDistance * 1.5f));

                int dirInt = (int)startDir + (reverse ? -1 : 1);
                if (dirInt == 4)
                {
                    dirInt = 0;
                } else if (dirInt == -1)
                {
                    dirInt = 3;
                }

                startDir = (QTEArrow.Direction)dirInt;
            }
        }

        #endregion
    }
}
