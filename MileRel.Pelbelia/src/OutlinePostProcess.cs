#if UNITY_EDITOR
using UnityEditor;
#endif
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using MileRel.Pelbelia.ErrorStreamScripts;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Extensions.GameObject;
using MileRel.Pelbelia.UEATResources;
using MileRel.Pelbelia.Yarn;
using MileRel.GameSession;
using ActionSystem;
using Yarn;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace MileRel.Pelbelia
{
    public class OutlinePostProcess : MonoBehaviour
    {
        public float BlurIterations { get; set; }
        public float BlurSpread { get; set; }
        public bool BlurEnabled => BlurIterations > 0 || BlurSpread > 0;
        public const string LightingColorOverrideVariable = "LightingColorOverride";

        public string LightingColorString
        {
            get => _lightingColor.ToHTMLStringRGBA();
            set
            {
                if (!string.IsNullOrEmpty(value) && !value.StartsWith('#'))
                    value = "#"+value;
                ColorUtility.TryParseHtmlString(value, out _lightingColor);
                UpdateMaterials();
            }
        }

        public Color LightingColor
        {
            get => _lightingColor; set {
                if(_lightingColor != value)
                {
                    _lightingColor = value;
                    UpdateMaterials();
                }
            }
        }
        // Shader assigned to Outline Camera to produce an outline acoording to configuration.
        public Shader postOutlineShader;
        // The color of the outline visuals. 
        public Color outlineColor = Color.cyan;

        // This variable modifies the radius of the outline in pixels.
        public float blurIntensity = 1;

        // Color of the Lighting render texture produced by the Lighting Camera
        public Color _lightingColor = new Color(0, 0, 0, .75f);
        public Shader _lightingShader;
        public Material _alphaBlendMaterial;

        public RenderTexture TestTex;

        //Objects that have this layer are selected by the Outline Camera to produce outlines.
        static readonly Dictionary<GameObject, int> OutlinedObjects = new();

        // Components from outside this script for initialization and user access.
        Camera _attachedCamera;
        Camera _outlineCamera;
        Camera _postOutlineCamera;
        Camera _lightingCamera;
        Camera _characterCamera;
        Material _outlineMaterial;
        Material _lightingMaterial;
        Blur _blurComp;

        static int _outlineLayer;
        static int _lightingLayer;
        static int _postOutlineLayer;
        static int _characterLayer;

        RenderTexture _tempTexture;
        Vector2Int _lastResolution;
        Color _defaultLightingColor;

        void Awake()
        {
            _defaultLightingColor = LightingColor;
            EventSystem.Connect(Game.GameSession, "PreRoomLoaded", OnPreRoomLoaded);
        }

        void Start()
        {
            //Initialize Layers
            _outlineLayer = LayerMask.NameToLayer("Outline");
            _postOutlineLayer = LayerMask.NameToLayer("PostOutline");
            _lightingLayer = LayerMask.NameToLayer("Lighting");
            _characterLayer = PoseManager.Instance.CharacterLayer;

            // Initialize Cameras.
            _attachedCamera = GetComponent<Camera>();

            _outlineCamera = new GameObject("OutlineCamera").AddComponent<Camera>();
            _outlineCamera.transform.parent = transform; // Parent the camera to the GameObject with the CameraOutline script.

            _postOutlineCamera = new GameObject("PostOutlineCamera").AddComponent<Camera>();
            _postOutlineCamera.transform.parent = transform; // Parent the camera to the GameObject with the CameraOutline script.

            _lightingCamera = new GameObject("LightingCamera").AddComponent<Camera>();
            _lightingCamera.transform.parent = transform; // Parent the camera to the GameObject with the CameraOutline script.

            _characterCamera = new GameObject("CharacterCamera").AddComponent<Camera>();
            _characterCamera.transform.parent = transform;

            _outlineMaterial = new Material(postOutlineShader);
            _outlineMaterial.EnableKeyword("OUTLINE_ONLY");
            _lightingMaterial = new Material(_lightingShader);

            // Get Outliners.
            GetOutlineLayerObjects();

            // Update Updatable things.
            UpdateMaterials();
            UpdateCameras();

            // Initialize Data Members.
            _tempTexture = new RenderTexture(_outlineCamera.pixelWidth, _outlineCamera.pixelHeight, 0, RenderTextureFormat.ARGBHalf);
            _tempTexture.Create();

            Vector2Int currentRes = new(_tempTexture.width, _tempTexture.height);
            _lastResolution = currentRes;
            EventSystem.DispatchEvent(Game.GameSession, "ResolutionChanged", new ResolutionEventData(currentRes, currentRes));

            _blurComp = gameObject.GetOrAddComponent<Blur>();
            _blurComp.enabled = false;
        }

        public void LerpLightingColor(Color targetColor, float duration = .5f)
        {
            var prop = ActionSystem.Action.Property(this.GetActions(), this.GetProperty(o => o.LightingColor), targetColor, duration, Ease.InOut);
            gameObject.CallFunctionNextFrame(() =>
            {
                MultiEventRoutine.Create(Game.GameSession, new Events[] { "LineStarted" }, () =>
                {
                    if(prop != null && !prop.IsCompleted())
                    {
                        prop.InstantComplete();
                    }
                });
            });
        }

        void OnPreRoomLoaded(EventData obj)
        {
            // Get default color
            Color lightingColor = GameGlobals.Instance.CurrentLightingColor;

            Value value;
            if (VariableStorage.TryGetVariable(LightingColorOverrideVariable, out value) || VariableStorage.TryGetVariable("LightingColor", out value))
            {
                if(ColorUtility.TryParseHtmlString(value.AsString, out Color newColor))
                {
                    lightingColor = newColor;
                }
            }
            LightingColor = lightingColor;
        }

        public static void AddOutlinedObject(GameObject obj)
        {
            if (OutlinedObjects.ContainsKey(obj))
                return;

            OutlinedObjects.Add(obj, obj.layer);
            obj.layer = _outlineLayer;
        }

        public static void RemoveOutlinedObject(GameObject obj)
        {
            if (OutlinedObjects.TryGetValue(obj, out int value))
            {
                OutlinedObjects.Remove(obj);
                obj.layer = value;
            }
        }

        // Initializes list of Outliner objects with all objects in the current scene that have been assigned the same layer as _outlineLayer.
        void GetOutlineLayerObjects()
        {
            foreach (GameObject gameObject in FindObjectsByType(typeof(GameObject), FindObjectsSortMode.None) as GameObject[])
            {
                if (gameObject.layer == _outlineLayer)
                {
                    // An object outlined earlier keeps the layer it was outlined from.
                    OutlinedObjects.TryAdd(gameObject, gameObject.layer);
                }
            }
        }

        void OnValidate()
        {
            UpdateMaterials();
            UpdateCameras();
        }

        // Updates all cameras according to recent values of variable members.
        void UpdateCameras()
        {
            if (_postOutlineCamera)
                ConfigurePostOutlineCamera();

            if (_outlineCamera)
                ConfigureOutlineCamera();

            if (_lightingCamera)
                ConfigureLightingCamera();

            if (_characterCamera)
                ConfigureCharacterCamera();
        }

        void UpdateMaterials()
        {
            if (_outlineMaterial)
            {
                _outlineMaterial.SetColor("_OutlineColor", outlineColor);
                _outlineMaterial.SetFloat("_BlurIntensity", blurIntensity);
            }

            if (_lightingMaterial)
            {
                _lightingMaterial.SetColor("_LightingColor", _lightingColor);
            }
        }

        RenderTexture AllocateTempRenderTexture(int width, int height, int depth = 24)
        {
            return RenderTexture.GetTemporary(width, height, depth, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Default);
        }

        // This function produces an outline but it can be an expensive function (demands multiple renders).
        public void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            RenderTexture finalDestination = destination;
            destination = AllocateTempRenderTexture(source.width, source.height);
            Graphics.Blit(source, destination);

            // If the aspect ratio changes, then RT is recreated, update the ratio of the camera using RT to render its output;
            if (_lastResolution.x != source.width || _lastResolution.y != source.height)
            {
                _postOutlineCamera.aspect = _attachedCamera.aspect;
                Vector2Int previousRes = new(_lastResolution.x, _lastResolution.y);
                Vector2Int currentRes = new(source.width, source.height);
                _lastResolution = currentRes;
                EventSystem.DispatchEvent(Game.GameSession, "ResolutionChanged", new ResolutionEventData(previousRes, currentRes));
            }

            bool enableLighting = _lightingColor.a > 0 && WorldManager.Instance.LightingOn && RoomLoader.CurrentRoom && RoomLoader.CurrentRoom.AffectedByLighting;
            if (enableLighting) 
            {
                _tempTexture = AllocateTempRenderTexture(source.width, source.height);
                if (!_tempTexture.IsCreated())
                    _tempTexture.Create();

                // Render PostOutline layer and Lighting layer to different render textures.
                _postOutlineCamera.clearFlags = CameraClearFlags.SolidColor;
                _postOutlineCamera.backgroundColor = Color.clear;
                _postOutlineCamera.targetTexture = _tempTexture;
                _postOutlineCamera.Render();

                _lightingCamera.targetTexture = source;
                _lightingCamera.Render();

                // Apply the Lighting scrim to the RT created by the background cam.
                Graphics.Blit(source, destination, _lightingMaterial);


                // Apply the Lighting scrim to the RT created by the interactable PostOutline layer.
                Graphics.Blit(source, _tempTexture, _lightingMaterial);
            }

            if (OutlinedObjects.Count > 0 && !RoomManager.IsRoomBeingLoaded && GraphicsSettings.Instance.MaximumOutlineRes != GraphicsSettings.PostProcessQuality.None)
            {
                // Custom Resolution using Maximum Outline as constraint while keeping aspect of source RenderTexture.
                Vector2Int CustomOutlineRes = GraphicsSettings.GetBestOutlineResolution();
                RenderTexture outlineRT = AllocateTempRenderTexture(CustomOutlineRes.x, CustomOutlineRes.y);

                // Render outlineables to RT
                _outlineCamera.targetTexture = outlineRT;
                _outlineCamera.Render();

                // Apply Outline scrim to RT created by background cam.
                Graphics.Blit(_outlineCamera.targetTexture, destination, _outlineMaterial);

                RenderTexture.ReleaseTemporary(outlineRT);
            }

            if (enableLighting)
            {
                Graphics.Blit(_tempTexture, destination, _alphaBlendMaterial);
                RenderTexture.ReleaseTemporary(_tempTexture);
            }
            else
            {
                _postOutlineCamera.clearFlags = CameraClearFlags.Skybox;
                _postOutlineCamera.targetTexture = destination;
                _postOutlineCamera.Render();
            }

            if (BlurEnabled)
            {
                Blur.RenderWithParams(destination, destination, _blurComp.material, BlurIterations, BlurSpread);
            }

            // Render Character 
            _characterCamera.targetTexture = destination;
            _characterCamera.Render();

            Graphics.Blit(destination, finalDestination);

            RenderTexture.ReleaseTemporary(destination);
        }



        void DefaultEffectConfiguration(Camera cam)
        {
            cam.enabled = false; // We don't wont the camera to accidentally render on its own - disable the camera, in the start.
            cam.CopyFrom(_attachedCamera); // Copy settings from the attached camera.

            cam.clearFlags = CameraClearFlags.SolidColor; // Set the clear flags to SolidColor to encapsulate the frame essentially on render.
            cam.backgroundColor = Color.clear; // Set the background color to clear for post processing.
            cam.rect = new Rect(0, 0, 1, 1); // Set the viewport rect of the camera to 0,0,1,1 (default).
        }

        void ConfigurePostOutlineCamera()
        {
            DefaultEffectConfiguration(_postOutlineCamera);
            _postOutlineCamera.cullingMask = 1 << _postOutlineLayer; // We want this camera to use our layer to produce the outline, thus we assign it a culling mask corresponding to our outline layer.
        }

        void ConfigureOutlineCamera()
        {
            DefaultEffectConfiguration(_outlineCamera);
            _outlineCamera.cullingMask = 1 << _outlineLayer; // We want this camera to use our layer to produce the outline, thus we assign it a culling mask corresponding to our outline layer.
        }

        void ConfigureLightingCamera()
        {
            DefaultEffectConfiguration(_lightingCamera);
            _lightingCamera.cullingMask = 1 << _lightingLayer;
        }

        void ConfigureCharacterCamera()
        {
            DefaultEffectConfiguration(_characterCamera);
            _characterCamera.clearFlags = CameraClearFlags.Skybox;
            _characterCamera.cullingMask = 1 << _characterLayer;
        }
    }
}
