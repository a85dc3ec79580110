/*
 * Stores and displays a move count, then hands itself to the board game manager when a Ball enters
 * its trigger.
 */
using UnityEngine;
using TMPro;

public class BoardGameBucket : MonoBehaviour
{
    [HideInInspector] public int moveAmount;
    public TMP_Text moveNumberText;

    public void SetMoveNumber(int num)
    {
        moveAmount = num;
        moveNumberText.text = num.ToString();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Colliders without a Ball component are ignored.
        if (other.GetComponent<Ball>() == null)
            return;
        GameSingleton.Instance.boardGameManager.OnBucketHit(this);
    }
}
