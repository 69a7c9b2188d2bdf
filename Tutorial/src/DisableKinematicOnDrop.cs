/*
 * When the VRTK interactable on this object is released, its Rigidbody is switched out of
 * kinematic mode so physics takes over.
 */
using UnityEngine;
using VRTK;

public class DisableKinematicOnDrop : MonoBehaviour {

    VRTK_InteractableObject interactable;
	// Use this for initialization
	void Start () {

        // A value assigned in the Inspector is kept; otherwise the component is looked up on this
        // GameObject.
        if (!interactable)
        {
            interactable = GetComponent<VRTK_InteractableObject>();
        }

        interactable.InteractableObjectUngrabbed += Interactable_InteractableObjectUngrabbed;
	}

    private void Interactable_InteractableObjectUngrabbed(object sender, InteractableObjectEventArgs e)
    {
        GetComponent<Rigidbody>().isKinematic = false;
    }

    // Update is called once per frame
    void Update () {
		
	}
}
