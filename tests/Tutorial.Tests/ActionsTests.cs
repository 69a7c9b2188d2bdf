using System.Linq;
using Valve.VR;
using Xunit;

public class ActionsTests
{
    [Fact]
    public void PreInitializeRegistersTheDefaultSetAndItsActions()
    {
        // Both tests fill the same static lists; the exact counts hold only if a repeat call
        // replaces them rather than adding to them.
        SteamVR_Actions.PreInitialize();

        var set = Assert.Single(SteamVR_Input.actionSets);
        Assert.Equal("/actions/Default", set.fullPath);
        Assert.Same(set, SteamVR_Input.GetActionSetFromPath("/actions/Default"));
        // 21 actions: 20 in and 1 out.
        Assert.Equal(21, SteamVR_Input.actions.Length);
        Assert.Equal(SteamVR_Input.actions.Select(a => a.fullPath), set.allActions.Select(a => a.fullPath));
        Assert.All(SteamVR_Input.actions, a => Assert.Same(set, a.actionSet));
        Assert.Equal("/actions/Default/in/GripButton", SteamVR_Actions.Default.GripButton.fullPath);
        Assert.Equal("/actions/Default/out/Haptic",
            SteamVR_Input.GetActionFromPath<SteamVR_Action_Vibration>("/actions/Default/out/Haptic").fullPath);
    }

    [Fact]
    public void EachActionIsListedByDirectionAndType()
    {
        SteamVR_Actions.PreInitialize();

        Assert.Equal(20, SteamVR_Input.actionsIn.Length);
        Assert.All(SteamVR_Input.actionsIn.Cast<SteamVR_Action>(), a => Assert.Contains("/in/", a.fullPath));
        Assert.Equal("/actions/Default/out/Haptic", ((SteamVR_Action)Assert.Single(SteamVR_Input.actionsOut)).fullPath);
        // 13 boolean + 2 single + 2 vector2 + 2 skeleton + 1 pose = 20, every in-action.
        Assert.Equal(13, SteamVR_Input.actionsBoolean.Length);
        Assert.Equal(2, SteamVR_Input.actionsSingle.Length);
        Assert.Equal(2, SteamVR_Input.actionsVector2.Length);
        Assert.Empty(SteamVR_Input.actionsVector3);
        Assert.Equal(new[] { "SkeletonLeftHand", "SkeletonRightHand" }, SteamVR_Input.actionsSkeleton.Select(a => a.fullPath.Split('/').Last()));
        Assert.Single(SteamVR_Input.actionsPose);
        // 20 - 3 = 17: the two skeletons and the one pose are left out.
        Assert.Equal(SteamVR_Input.actionsIn.Length - 3, SteamVR_Input.actionsNonPoseNonSkeletonIn.Length);
        Assert.DoesNotContain(SteamVR_Input.actionsNonPoseNonSkeletonIn.Cast<SteamVR_Action>(),
            a => a is SteamVR_Action_Pose || a is SteamVR_Action_Skeleton);
        var typed = SteamVR_Input.actionsBoolean.Cast<SteamVR_Action>().Concat(SteamVR_Input.actionsSingle)
            .Concat(SteamVR_Input.actionsVector2).Concat(SteamVR_Input.actionsSkeleton).Concat(SteamVR_Input.actionsPose);
        // Sorted because the lists joined type by type need not keep actionsIn's order; each
        // in-action must sit in exactly one typed list.
        Assert.Equal(SteamVR_Input.actionsIn.Cast<SteamVR_Action>().Select(a => a.fullPath).OrderBy(p => p), typed.Select(a => a.fullPath).OrderBy(p => p));
    }
}
