using UnityEngine;


/// <summary>
/// This class has no fields or behaviour.
/// </summary>
public class Peg : MonoBehaviour {
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start() {

    }

    // Update is called once per frame
    void Update() {

    }
}
