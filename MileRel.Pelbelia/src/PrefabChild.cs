/*
 * Keeps one instance of ChildPrefab as a child at local zero, in edit mode too, rebuilding it on
 * the next Update after a prefab change, a name mismatch or, with RecreateIfDestroyed, its loss.
 */
using System;
using MileRel.Extensions.GameObject;
using MileRel.Extensions.BoxCollider2D;
using UnityEngine;

namespace MileRel.Pelbelia
{
    [ExecuteAlways]
    public class PrefabChild : MonoBehaviour
    {
        [SerializeField]
        GameObject _ChildPrefab;

        public GameObject ChildPrefab
        {
            get => _ChildPrefab;
            set
            {
                _ChildPrefab = value;
                // OnValidate only raises the flag; the actual rebuild waits for Update.
                OnValidate();
            }
        }

        [HideInInspector]
        public GameObject PrefabInstance;
        bool prefabChanged = true;
        public bool ResizeCollider = true;

        public bool RecreateIfDestroyed = true;

        public bool SetLayerToThisLayer = true;

        void Start()
        {
            OnValidate();
        }

        void OnValidate()
        {
            prefabChanged = true;
        }

        void Update()
        {
            if (PrefabInstance)
            {
                // Compares names, so a renamed or cleared prefab triggers a rebuild.
                if (!ChildPrefab || PrefabInstance.name != ChildPrefab.name)
                {
                    prefabChanged = true;
                }
            }


            if (prefabChanged || (!PrefabInstance && RecreateIfDestroyed))
            {
                if (PrefabInstance)
                    GameObjectExtensions.DestroyAgnostic(PrefabInstance);
                if (ChildPrefab)
                {
                    PrefabInstance = Instantiate(_ChildPrefab, Vector3.zero, Quaternion.identity, transform);
                    PrefabInstance.transform.localPosition = Vector3.zero;
                    // Strips the "(Clone)" suffix Instantiate adds, otherwise the name check above
                    // would rebuild the child every frame.
                    PrefabInstance.name = PrefabInstance.name.Replace("(Clone)", "");
                    if (SetLayerToThisLayer)
                    {
                        // Applies this object's layer to the whole instance hierarchy.
                        PrefabInstance.SetLayerRecursively(gameObject.layer);
                    }
                }

                if (ResizeCollider)
                {
                    // GetComponentInParent also checks this object; the collider is resized even
                    // when no child was made.
                    var boxCollider = GetComponentInParent<BoxCollider2D>();
                    if (boxCollider)
                    {
                        boxCollider.ResizeToRenderer();
                    }
                }

                prefabChanged = false;
            }
        }
    }

}
