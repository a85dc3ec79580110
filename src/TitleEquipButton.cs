/*
 * Sets a button's label text and click action; calling Init again clears earlier listeners, so
 * only the latest callback fires.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TitleEquipButton : MonoBehaviour
{
    public TMP_Text label;
    public Button button;

    public void Init(string text, Action onClick)
    {
        if (label) label.text = text;
        if (button)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => onClick?.Invoke());
        }
    }
}
