/*
 * Sequences coroutine routines and recycles pooled prefab instances. MultipleEnumerator drains a
 * queue of routines, advancing the front one until it ends and then moving to the next;
 * DelegateEnumerator fills that queue from every delegate subscribed to a Func. PrefabPool creates
 * all its instances up front, inactive, under the owner, and hands them out round-robin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GalraVik.CloudMeadow.Utilities
{
    /// <summary>
    /// Runs one routine, then each appended one.
    /// </summary>
    public class MultipleEnumerator : IEnumerator
    {
        private readonly Queue<IEnumerator> routines = new Queue<IEnumerator>();

        public MultipleEnumerator(IEnumerator routine)
        {
            Append(routine);
        }

        protected MultipleEnumerator()
        {
        }

        public object Current { get; private set; }

        public void Append(IEnumerator routine)
        {
            routines.Enqueue(routine);
        }

        public bool MoveNext()
        {
            // Finished routines are dequeued in the same call, so a routine that yields nothing
            // costs no frame.
            while (routines.Count > 0)
            {
                if (routines.Peek().MoveNext())
                {
                    // Passes through the front routine's yielded value.
                    Current = routines.Peek().Current;
                    return true;
                }

                routines.Dequeue();
            }

            Current = null;
            return false;
        }

        public void Reset()
        {
            // Routines are dequeued as they finish, so the sequence cannot be replayed.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Runs the routine of each delegate in the Func; none for null.
    /// </summary>
    public class DelegateEnumerator : MultipleEnumerator
    {
        public DelegateEnumerator(Func<IEnumerator> routines)
        {
            // Each subscribed delegate is invoked now, in subscription order, and its returned
            // routine is queued.
            foreach (var routine in routines?.GetInvocationList() ?? new Delegate[0])
            {
                Append(((Func<IEnumerator>)routine)());
            }
        }
    }

    /// <summary>
    /// A fixed number of instances of a prefab under its owner, shown in turn.
    /// </summary>
    public class PrefabPool
    {
        private readonly List<GameObject> instances = new List<GameObject>();
        /// <summary>
        /// Index of the instance handed out next.
        /// </summary>
        private int next;

        public PrefabPool(GameObject prefab, ushort size, MonoBehaviour owner)
        {
            for (var i = 0; i < size; i++)
            {
                var instance = UnityEngine.Object.Instantiate(prefab);
                instance.transform.SetParent(owner.transform);
                instance.SetActive(false);
                instances.Add(instance);
            }
        }

        public GameObject Create(Vector3 position)
        {
            var instance = instances[next];
            // Wraps around, so with size 3 the order is 0, 1, 2, 0; an instance still on screen is
            // taken back.
            next = (next + 1) % instances.Count;

            // Toggling off before moving re-runs OnDisable and OnEnable, so a reused instance
            // restarts at the new position.
            instance.SetActive(false);
            instance.transform.position = position;
            instance.SetActive(true);

            return instance;
        }
    }
}
