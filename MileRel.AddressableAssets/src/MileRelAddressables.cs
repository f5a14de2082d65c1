/*
 * Builds and keeps a lazily created index from resource type to Addressables resource locations,
 * and answers type queries from it as chained async operations. Each public query chains onto
 * EnsureTypeCacheImpl, which on first use waits for Addressables initialization, gathers the
 * locations of every resource locator on a background thread through GetAllLocationsOp, and groups
 * them by ResourceType. The resulting handle is stored in a static field and reused while it is
 * valid, so later queries read the same dictionary. FlushCache releases that handle so the next
 * query rebuilds the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace MileRel.AddressableAssets
{

    public static class MileRelAddressables
    {

        /// <summary>
        /// Shared cache handle, invalid (default) until the first query and again after FlushCache;
        /// queries chain on it rather than owning it.
        /// </summary>
        static AsyncOperationHandle<Dictionary<Type, HashSet<IResourceLocation>>> typeCacheOp;

        public static void FlushCache()
        {
            // A default handle is invalid, so flushing before any query or flushing twice only
            // resets the field.
            if (typeCacheOp.IsValid())
                typeCacheOp.Release();

            typeCacheOp = default;
        }

        public static AsyncOperationHandle<IResourceLocation[]> LocateAssetsOfTypeExact<T>()
            => LocateAssetsOfTypeExact(typeof(T));

        public static AsyncOperationHandle<IResourceLocation[]> LocateAssetsOfTypeExact(Type type)
        {
            var rm = Addressables.ResourceManager;

            return Addressables.ResourceManager.CreateChainOperation(
                EnsureTypeCacheImpl(),
                dependency =>
                {
                    // A failed cache build is passed on as a failed result carrying the same
                    // exception, not as an empty array.
                    if (dependency.Status != AsyncOperationStatus.Succeeded)
                        return rm.CreateCompletedOperationWithException<IResourceLocation[]>(null, dependency.OperationException);

                    // Matches the exact ResourceType key only, so a type with no locations of its
                    // own yields an empty array rather than a failure.
                    if (dependency.Result.TryGetValue(type, out var locations) == false)
                        return rm.CreateCompletedOperation(Array.Empty<IResourceLocation>());

                    return rm.CreateCompletedOperation(locations.ToArray());
                });
        }

        public static AsyncOperationHandle<IResourceLocation[]> LocateAssetsOfTypeSlow<T>()
            => LocateAssetsOfTypeSlow(typeof(T));

        public static AsyncOperationHandle<IResourceLocation[]> LocateAssetsOfTypeSlow(Type type)
        {
            var rm = Addressables.ResourceManager;

            return rm.CreateChainOperation(
                EnsureTypeCacheImpl(),
                dependency =>
                {
                    if (dependency.Status != AsyncOperationStatus.Succeeded)
                        return rm.CreateCompletedOperationWithException<IResourceLocation[]>(null, dependency.OperationException);

                    // Scans every key and gathers the locations of each cached type assignable to
                    // the requested one. For example, asking for Object also returns the locations
                    // stored under Texture2D and Material.
                    return rm.CreateCompletedOperation(dependency.Result
                        .Where(pair => type.IsAssignableFrom(pair.Key))
                        .SelectMany(pair => pair.Value).ToArray());
                });
        }

        public static AsyncOperationHandle EnsureTypeCache()
        {
            var rm = Addressables.ResourceManager;
            return rm.CreateChainOperation(
                EnsureTypeCacheImpl(),
                dependency => rm.CreateCompletedOperation<object>(null));
        }

        static AsyncOperationHandle<Dictionary<Type, HashSet<IResourceLocation>>> EnsureTypeCacheImpl()
        {
            var rm = Addressables.ResourceManager;
            // Callers that arrive while a build is running get the same handle, so the locations
            // are gathered once until FlushCache.
            if (typeCacheOp.IsValid() == false)
                return typeCacheOp = rm.CreateChainOperation(
                    Addressables.InitializeAsync(),
                    dependency =>
                    {
                        if (dependency.Status == AsyncOperationStatus.Succeeded)
                        {
                            // This is a hack that allows us to achieve an async operation from a non async method that immediately returns the results.
                            var op = new GetAllLocationsOp();
                            var allLocations = rm.StartOperation(op, default);
                            return rm.CreateChainOperation(allLocations,
                                locationsOp =>
                                {
                                    // Each location is filed under its own ResourceType only,
                                    // which is why base-type queries need the slow path.
                                    var cache = locationsOp.Result
                                        .GroupBy(location => location.ResourceType)
                                        .ToDictionary(group => group.Key, group => group.ToHashSet());

                                    return rm.CreateCompletedOperation(cache);
                                });
                        }
                        // The stored handle stays valid, so this failure is what every later query
                        // receives until FlushCache.
                        return rm.CreateCompletedOperationWithException<Dictionary<Type, HashSet<IResourceLocation>>>(null, dependency.OperationException);
                    });
            return typeCacheOp;
        }

        // We cannot create a regular async operation in a non-async code path and have it complete immediately.
        // This means we have to manually create an async operation that completes immediately when awaited.
        private class GetAllLocationsOp : AsyncOperationBase<List<IResourceLocation>>
        {
            Task<List<IResourceLocation>> m_Task;

            /// <summary>
            /// Runs when a caller blocks on the handle. The empty continuation waits for the task
            /// to finish without rethrowing its exception, and the operation then completes
            /// synchronously.
            /// </summary>
            protected override bool InvokeWaitForCompletion()
            {
                m_Task.ContinueWith(_ => { }).Wait();
                HandleCompletion(m_Task);
                return true;
            }

            protected override void Execute()
            {
                m_Task = ExecuteAsync();
                // Completion is moved back to the main thread. The IsRunning check keeps it from
                // completing a second time after InvokeWaitForCompletion already has.
                m_Task.ContinueWith(async task =>
                {
                    await Awaitable.MainThreadAsync();
                    if (IsRunning)
                    {
                        HandleCompletion(task);
                    }
                });
            }

            async Task<List<IResourceLocation>> ExecuteAsync()
            {
                // The locators are enumerated off the main thread.
                await Awaitable.BackgroundThreadAsync();
                return new(Addressables.ResourceLocators.SelectMany(locator => locator.AllLocations));
            }

            void HandleCompletion(Task<List<IResourceLocation>> task)
            {
                // A faulted or cancelled task fails the operation with task.Exception, which is
                // null for a cancelled task.
                if (task.IsCompletedSuccessfully == true)
                    Complete(task.Result, true, null);
                else
                    Complete(null, false, task.Exception, true);
            }
        }
    }
}
