/*
 * Forwards particle collisions to the can, which feeds its current mode to the beanstalk.
 */
using UnityEngine;
using VRTK;

public class WateringCanEmitter : MonoBehaviour {

	public WateringCan wateringCan;

	void OnParticleCollision(GameObject other) {
		wateringCan.DoWater();
	}
}
