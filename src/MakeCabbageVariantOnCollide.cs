/*
 * Turns any Cabbage that collides with or enters this object into the configured variant, with
 * probability chance.
 */
using UnityEngine;
using MoreMountains.Tools;

public class MakeCabbageVariantOnCollide : MonoBehaviour
{
    public CabbageVariantType cabbageVariantType;
    public float chance=1;
    void OnCollisionEnter2D(Collision2D other)
    {
        Cabbage c=other.gameObject.GetComponent<Cabbage>();

        if(c==null)return;

        ConvertCabbage(c);


    }

    void OnTriggerEnter2D(Collider2D other)
    {
        Cabbage c = other.gameObject.GetComponent<Cabbage>();

        if (c == null)
            return;

        ConvertCabbage(c);
    
    }

    void ConvertCabbage(Cabbage c)
    {
        // The roll is in [0,1] and compared with <=, so a chance of 1 or more always converts.
        if(UnityEngine.Random.Range(0f,1f) <=chance)
            c.SetVariant(cabbageVariantType);
    }
}
