/*
 * Gives each derived type a single Instance, built once per TSelf by reflection through its
 * parameterless constructor, which may be private.
 */
using System;
using System.Reflection;

namespace SOLBETEC.Service.Utilities
{
    internal abstract class Singleton<TSelf> where TSelf : Singleton<TSelf>
    {
        static Singleton()
        {
            // Runs on the first use of Singleton<TSelf>. Instance stays null if TSelf has no
            // parameterless constructor, and a constructor that reads Instance sees null.
            Instance = (TSelf)typeof(TSelf).GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                Type.DefaultBinder,
                Type.EmptyTypes,
                null
            )?.Invoke(null);
        }

        protected Singleton()
        {
        }

        public static readonly TSelf Instance;
    }
}
