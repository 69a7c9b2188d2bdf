/*
 * The first time the glove object is used, the controller's render model and collider container
 * are hidden. A hand prefab is spawned under the interacting object at the configured local pose,
 * GloveOn is raised, and the glove object is destroyed.
 */
using UnityEngine;
using VRTK;

public class Gloves : MonoBehaviour {
    public VRTK_InteractableObject interactable;

    public GameObject handPrefab;

    public Vector3 renderModelPosition;
    public Vector3 renderModelRotation;
    public Vector3 renderModelScale = Vector3.one;

    /// <summary>
    /// Guards the handler so that the swap happens only once.
    /// </summary>
    bool putOn = false;

    public event System.EventHandler GloveOn;

	// Use this for initialization
	void Start () {
        interactable.InteractableObjectUsed += Interactable_InteractableObjectUsed;		
	}

    private void Interactable_InteractableObjectUsed(object sender, InteractableObjectEventArgs e)
    {
        if (putOn)
        {
            return;
        }

        putOn = true;

        // The render model "Model" is looked up under the parent of the interacting object, while
        // the collider container is looked up under the interacting object itself.
        var controller = e.interactingObject.transform.parent.gameObject;
        var renderModel = controller.transform.Find("Model").gameObject;

        var controllerColliders = e.interactingObject.transform.Find("VRTK_ControllerCollidersContainer").gameObject;

        renderModel.SetActive(false);
        controllerColliders.SetActive(false);

        var hand = Instantiate(handPrefab, e.interactingObject.transform);
        hand.transform.localPosition = renderModelPosition;
        hand.transform.localEulerAngles = renderModelRotation;
        hand.transform.localScale = renderModelScale;
          

        if(GloveOn != null)
        {
            GloveOn(this, null);
        }

        // Destroy happens after GloveOn, so listeners can still read the sender.
        Destroy(gameObject);
    }

    // Update is called once per frame
    void Update () {
		
	}
}
