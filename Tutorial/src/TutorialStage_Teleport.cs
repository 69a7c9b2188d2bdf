/*
 * Voices the teleport step, waits for two teleports in a row, and then hands control to the
 * manager's glove stage.
 */
using UnityEngine;
using UnityEngine.Events;
using VRTK;

public class TutorialStage_Teleport : TutorialStageBase
{
    [Header("Audio Clips")]
    public AudioClip vStickAround;
    public AudioClip vTeleportIntro;
    public AudioClip vTeleportExcellent;
    public AudioClip vTeleportAgainMarvellous;

    public VRTK_HeightAdjustTeleport teleporter;

    public override void StartStage()
    {
        base.StartStage();

        PlayAnimationAfter(TreeClips.BobRight);
        PlayAnimationAfter(TreeClips.Idle, 3f);

        PlayClip(vStickAround, Teleport_Intro, -1.5f);
    }

    #region Stages

    void Teleport_Intro()
    {
        PlayClip(vTeleportIntro);

        teleporter.Teleported += Teleport_First;
    }

    void Teleport_First(object sender, DestinationMarkerEventArgs e)
    {
        PlayClip(vTeleportExcellent);

        teleporter.Teleported -= Teleport_First;
        // Moving the subscription from Teleport_First to Teleport_Second makes the next teleport,
        // not this one, finish the stage.
        teleporter.Teleported += Teleport_Second;
    }

    void Teleport_Second(object sender, DestinationMarkerEventArgs e)
    {
        teleporter.Teleported -= Teleport_Second;

        PlayAnimationAfter(TreeClips.Excited, 4.3f);
        // Excited plays 4.3 s into the clip; EndStage runs half a second after it ends.
        PlayClip(vTeleportAgainMarvellous, EndStage, 0.5f);
    }

    #endregion

    public override void EndStage()
    {
        base.EndStage();

        tutorialManager.StartStage_Gloves();
    }
}
