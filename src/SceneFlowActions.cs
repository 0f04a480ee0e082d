/*
 * Exposes each SceneFlowController action as a public instance method so UI events, such as button
 * clicks wired in the inspector, can trigger scene changes. Every method forwards to
 * SceneFlowController.Instance, which is looked up at the moment of the call rather than stored,
 * so no reference needs to be kept here.
 */
using UnityEngine;

public sealed class SceneFlowActions : MonoBehaviour
{
    public void NewGame() => SceneFlowController.Instance.NewGame();

    public void ContinueGame() => SceneFlowController.Instance.ContinueGame();

    public void FinishPrologue() => SceneFlowController.Instance.FinishPrologue();

    public void StartBattle() => SceneFlowController.Instance.StartBattle();

    public void CollectReward() => SceneFlowController.Instance.CollectReward();

    public void StartNextFight() => SceneFlowController.Instance.StartNextFight();

    public void FinishDeath() => SceneFlowController.Instance.FinishDeath();

    public void FinishFinalCutscene() => SceneFlowController.Instance.FinishFinalCutscene();

    public void OpenPause() => SceneFlowController.Instance.OpenPause();

    public void Resume() => SceneFlowController.Instance.Resume();

    public void ReturnToMainMenu() => SceneFlowController.Instance.ReturnToMainMenu();

    public void QuitGame() => SceneFlowController.Instance.QuitGame();
}
