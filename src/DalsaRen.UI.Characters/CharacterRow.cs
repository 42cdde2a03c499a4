using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Button = UnityEngine.UI.Button;
namespace DalsaRen.UI.Characters {
/// <summary>
/// One line of a panel: a label with an optional input, choice and two buttons. A part left
/// without its argument is hidden; listeners are cleared on every Bind, so a rebound row never
/// stacks handlers.
/// </summary>
public sealed class CharacterRow : MonoBehaviour {public Text Label;public InputField Input;public Dropdown Choice;public Button Primary,Secondary;
 /// <summary>
 /// The input reports once editing ends, not on every keystroke. A button shown without its action
 /// is disabled.
 /// </summary>
 public void Bind(string label,string value=null,Action<string> changed=null,string[] options=null,int index=0,Action<int> chosen=null,string action=null,Action onAction=null,string second=null,Action onSecond=null){
  Label.text=label;Input.onEndEdit.RemoveAllListeners();Input.gameObject.SetActive(value!=null);Input.SetTextWithoutNotify(value??"");if(changed!=null)Input.onEndEdit.AddListener(v=>changed(v));
  Choice.onValueChanged.RemoveAllListeners();Choice.gameObject.SetActive(options!=null);Choice.ClearOptions();if(options!=null){Choice.AddOptions(options.ToList());Choice.SetValueWithoutNotify(index);}if(chosen!=null)Choice.onValueChanged.AddListener(i=>chosen(i));
  Part(Primary,action,onAction);Part(Secondary,second,onSecond);}
 static void Part(Button button,string text,Action action){button.onClick.RemoveAllListeners();button.gameObject.SetActive(text!=null);if(text==null)return;button.GetComponentInChildren<Text>(true).text=text;button.interactable=action!=null;if(action!=null)button.onClick.AddListener(()=>action());}
}
}
