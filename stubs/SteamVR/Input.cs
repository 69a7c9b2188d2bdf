// Stand-in for the SteamVR plugin (host): the input action base classes that part 004's generated
// code derives from, and SteamVR_Input's lists and lookups. Copies of an action or set share its
// source, so what pre-initialisation sets is seen through every copy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valve.VR
{
    public class SteamVR_ActionSet
    {
        internal sealed class Source
        {
            internal string fullPath;
            internal SteamVR_Action[] allActions = new SteamVR_Action[0];
        }

        internal Source source;

        public string fullPath => source.fullPath;
        public SteamVR_Action[] allActions => source.allActions;

        public static T Create<T>(string fullPath) where T : SteamVR_ActionSet, new() =>
            new T { source = new Source { fullPath = fullPath } };

        public T GetCopy<T>() where T : SteamVR_ActionSet, new() => new T { source = source };
    }

    public interface ISteamVR_Action_In { }
    public interface ISteamVR_Action_Out { }

    public abstract class SteamVR_Action
    {
        internal sealed class Source
        {
            internal string fullPath;
            internal SteamVR_ActionSet actionSet;
        }

        internal Source source;

        public string fullPath => source.fullPath;
        public SteamVR_ActionSet actionSet => source.actionSet;

        public static T Create<T>(string fullPath) where T : SteamVR_Action, new() =>
            new T { source = new Source { fullPath = fullPath } };

        public T GetCopy<T>() where T : SteamVR_Action, new() => new T { source = source };
    }

    /// <summary>
    /// These action types read no input, unlike SteamVR's, which offer members such as GetState,
    /// GetAxis or Execute.
    /// </summary>
    public class SteamVR_Action_Boolean : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Single : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Vector2 : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Vector3 : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Pose : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Skeleton : SteamVR_Action, ISteamVR_Action_In { }
    public class SteamVR_Action_Vibration : SteamVR_Action, ISteamVR_Action_Out { }

    public static class SteamVR_Input
    {
        static readonly Dictionary<string, SteamVR_ActionSet> actionSetsByPath = new Dictionary<string, SteamVR_ActionSet>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, SteamVR_Action> actionsByPath = new Dictionary<string, SteamVR_Action>(StringComparer.OrdinalIgnoreCase);

        public static SteamVR_ActionSet[] actionSets;
        public static SteamVR_Action[] actions;
        public static ISteamVR_Action_In[] actionsIn;
        public static ISteamVR_Action_Out[] actionsOut;
        public static SteamVR_Action_Vibration[] actionsVibration;
        public static SteamVR_Action_Pose[] actionsPose;
        public static SteamVR_Action_Boolean[] actionsBoolean;
        public static SteamVR_Action_Single[] actionsSingle;
        public static SteamVR_Action_Vector2[] actionsVector2;
        public static SteamVR_Action_Vector3[] actionsVector3;
        public static SteamVR_Action_Skeleton[] actionsSkeleton;
        public static ISteamVR_Action_In[] actionsNonPoseNonSkeletonIn;

        public static void PreinitializeActionSetDictionaries()
        {
            actionSetsByPath.Clear();
            foreach (var set in actionSets)
                actionSetsByPath[set.fullPath] = set;
        }

        public static void PreinitializeActionDictionaries()
        {
            actionsByPath.Clear();
            foreach (var action in actions)
                actionsByPath[action.fullPath] = action;
        }

        /// <summary>Each set gets the actions under its path, and each action its set.</summary>
        public static void PreinitializeFinishActionSets()
        {
            foreach (var set in actionSets)
            {
                set.source.allActions = actions.Where(a => a.fullPath.StartsWith(set.fullPath + "/", StringComparison.OrdinalIgnoreCase)).ToArray();
                foreach (var action in set.allActions)
                    action.source.actionSet = set;
            }
        }

        public static SteamVR_ActionSet GetActionSetFromPath(string path) =>
            actionSetsByPath.TryGetValue(path, out var set) ? set : null;

        public static T GetActionFromPath<T>(string path) where T : SteamVR_Action =>
            actionsByPath.TryGetValue(path, out var action) ? action as T : null;
    }
}
