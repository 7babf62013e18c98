// Stand-in for the game's Hoverable, Interactable and IDoodadController interfaces (Valheim).
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Something a player steers while using it (a ship's rudder, a saddle).
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
