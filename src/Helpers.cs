/*
 * Turns failures met while building objects into two exception kinds, and adds GameObject and
 * Transform extension methods that return their object so setup calls can be chained.
 * ThrowIfOutOfBounds and ThrowIfNull throw an ElementException carrying an index chosen by the
 * caller. TryCatchThrow wraps whatever its action throws in a FieldException, with the thrown
 * exception kept as the inner one. ClonePrefab puts every copy under one shared holder object,
 * made on first use.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MioHuntress
{
    public class FieldException : Exception {
        public FieldException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ElementException : Exception {
        public int Index { get; }
        public ElementException(int index, string message) : base(message) {
            Index = index;
        }
    }

    public static class Helpers {
        private static GameObject prefabHolder;

        public static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class {
            // An array that is null or has no slot at elementIndex throws with the caller's index;
            // for example, elementIndex 3 on an array of length 3 throws.
            if (array == null || array.Length <= elementIndex) {
                throw new ElementException(index, message);
            }
            return array[elementIndex];
        }

        public static T ThrowIfNull<T>(int index, string message, T value) where T : class {
            if (value == null) {
                throw new ElementException(index, message);
            }
            return value;
        }

        public static void TryCatchThrow(string message, Action action) {
            try {
                action?.Invoke();
            } catch (Exception ex) {
                throw new FieldException(message, ex);
            }
        }

        /// <summary>
        /// Copies a prefab under an inactive holder, so the copy keeps its name, runs no scripts and
        /// can be changed without touching the asset it came from.
        /// </summary>
        public static GameObject ClonePrefab(this GameObject prefab) {
            // Unity's bool test also counts a destroyed holder as missing, so a new holder is made
            // if the old one is gone.
            if (!prefabHolder) {
                prefabHolder = new GameObject("MioHuntressPrefabs");
                prefabHolder.SetActive(false);
                Object.DontDestroyOnLoad(prefabHolder);
            }
            var clone = Object.Instantiate(prefab, prefabHolder.transform);
            // Instantiate adds a "(Clone)" suffix to the copy's name; this line puts the prefab's
            // plain name back.
            clone.name = prefab.name;
            return clone;
        }

        public static GameObject WithComponent<T>(this GameObject gameObject, Action<T> setup) where T : Component {
            setup(gameObject.AddComponent<T>());
            return gameObject;
        }

        public static Transform GetChild(this Transform transform, int index, out Transform child) {
            child = transform.GetChild(index);
            return child;
        }
    }
}
