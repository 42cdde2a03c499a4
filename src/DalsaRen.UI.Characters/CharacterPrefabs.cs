/*
 * Prefab components the character builder instantiates: a selectable choice card and a titled
 * group with content and column slots.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Button = UnityEngine.UI.Button;
namespace DalsaRen.UI.Characters {
public sealed class CharacterChoiceCard : MonoBehaviour {public Text Title,Description,State;public Button Select;public GameObject SelectedMarker;
 /// <summary>
 /// Old listeners are cleared so a rebind never stacks handlers; a null action leaves the card
 /// non-interactive.
 /// </summary>
 public void Bind(string title,string description,string state,bool selected,Action action){Title.text=title;Description.text=description;State.text=state;SelectedMarker.SetActive(selected);Select.onClick.RemoveAllListeners();Select.interactable=action!=null;if(action!=null)Select.onClick.AddListener(()=>action());}
}
public sealed class CharacterFieldGroup : MonoBehaviour {public Text Title;public Transform Content;public Transform[] Columns;}
}
