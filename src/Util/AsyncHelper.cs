/*
 * Runs a callback-style operation over each source in order and gathers the results, for
 * operations that report through a callback instead of returning. Each step starts only when the
 * previous one calls back, so the sources are handled one at a time and results keep their order.
 * onSuccess gets the full list after the last source. Select adds one result per source;
 * SelectMany adds every item of a returned sequence.
 */
using System;
using System.Collections.Generic;

namespace MelneVan.ThinClient.Util
{
    class AsyncHelper
    {
        public static void Select<S, T>(
            IEnumerable<S> sources,
            Action<S, Action<T>> selectMethod,
            Action<IEnumerable<T>> onSuccess,
            Action<Exception> onFailure)
        {
            SelectContinue(sources.GetEnumerator(), new List<T>(), selectMethod, onSuccess, onFailure);
        }

        private static void SelectContinue<S, T>(
            IEnumerator<S> srcEnumerator,
            List<T> listInProgress,
            Action<S, Action<T>> selectMethod,
            Action<IEnumerable<T>> onSuccess,
            Action<Exception> onFailure)
        {
            // If selectMethod throws, onFailure runs and the chain stops. If it never calls back,
            // neither onSuccess nor onFailure is called.
            if (srcEnumerator.MoveNext())
            {
                try
                {
                    selectMethod(srcEnumerator.Current, result =>
                    {
                        listInProgress.Add(result);
                        SelectContinue(srcEnumerator, listInProgress, selectMethod, onSuccess, onFailure);
                    });
                }
                catch (Exception ex)
                {
                    onFailure(ex);
                }
            }
            else
            {
                // An empty source gives onSuccess an empty list right away. When every step calls
                // back synchronously, this runs nested inside the earlier try blocks, so an
                // exception from onSuccess is caught there and passed to onFailure.
                onSuccess(listInProgress);
            }
        }

        public static void SelectMany<S, T>(
            IEnumerable<S> sources,
            Action<S, Action<IEnumerable<T>>> selectMethod,
            Action<IEnumerable<T>> onSuccess,
            Action<Exception> onFailure)
        {
            SelectManyContinue(sources.GetEnumerator(), new List<T>(), selectMethod, onSuccess, onFailure);
        }

        private static void SelectManyContinue<S, T>(
            IEnumerator<S> srcEnumerator,
            List<T> listInProgress,
            Action<S, Action<IEnumerable<T>>> selectMethod,
            Action<IEnumerable<T>> onSuccess,
            Action<Exception> onFailure)
        {
            // Same chain as SelectContinue, except that each step's whole sequence is appended.
            // For example, sources reporting [a, b] and [] give [a, b].
            if (srcEnumerator.MoveNext())
            {
                try
                {
                    selectMethod(srcEnumerator.Current, result =>
                    {
                        listInProgress.AddRange(result);
                        SelectManyContinue(srcEnumerator, listInProgress, selectMethod, onSuccess, onFailure);
                    });
                }
                catch (Exception ex)
                {
                    onFailure(ex);
                }
            }
            else
            {
                onSuccess(listInProgress);
            }
        }
    }
}
