using MileRel.AddressableAssets;
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MileRel.SingletonScriptableObject
{
    /// <summary>
    /// Loads every singleton asset of the Addressables catalogue and sets each as its type's instance.
    /// </summary>
    public static class SingletonScriptableObjectRuntime
    {
        private static bool s_initialized;
        private static event EventHandler Initialized;

        /// <summary>
        /// Locates, loads and sets every singleton asset; the operation completes after the last one is set.
        /// </summary>
        public static AsyncOperationHandle InitializeAddressable()
        {
            var rm = Addressables.ResourceManager;
            return rm.CreateChainOperation(
                MileRelAddressables.LocateAssetsOfTypeSlow<SingletonScriptableObject>(),
                located =>
                {
                    if (located.Status != AsyncOperationStatus.Succeeded)
                        return rm.CreateCompletedOperationWithException<IList<SingletonScriptableObject>>(null, located.OperationException);

                    var loadOp = Addressables.LoadAssetsAsync<SingletonScriptableObject>(located.Result, asset => asset.SetAsInstance(), Addressables.MergeMode.Union);
                    loadOp.Completed += op =>
                    {
                        s_initialized = true;
                        Initialized?.Invoke(null, null);
                        Initialized = null;
                    };
                    return loadOp;
                });
        }

        /// <summary>
        /// Calls back once the singletons are set: at once if they already are.
        /// </summary>
        public static void WhenInitialized(EventHandler callback)
        {
            if (s_initialized)
            {
                callback(null, null);
                return;
            }
            Initialized += callback;
        }
    }
}
