/*
 * Base for pluggable character panels with an inspector-set id and name, each rendering an
 * EntityState snapshot in Bind.
 */
using DalsaRen.Application.State;
using UnityEngine;
namespace DalsaRen.UI.Characters {
public abstract class CharacterPanelExtension : MonoBehaviour {[SerializeField] string _moduleId,_displayName;
 public string ModuleId=>_moduleId;public string DisplayName=>_displayName;public abstract void Bind(EntityState snapshot);}
}
