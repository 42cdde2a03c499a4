using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.Tabletop.Authoring
{
    /// <summary>
    /// In-game open/save panel. The name may be picked from the directory's matching files or
    /// typed, absolute or relative to the directory. An error from the chosen action is shown here
    /// and the panel stays open.
    /// </summary>
    public sealed class SceneFileBrowser : MonoBehaviour
    {
        [SerializeField] private GameObject _panel;
        [SerializeField] private Text _title;
        [SerializeField] private Text _error;
        [SerializeField] private Dropdown _files;
        [SerializeField] private InputField _name;
        [SerializeField] private Button _confirm;
        [SerializeField] private Button _cancel;
        private string _directory; private bool _save; private string[] _extensions; private Action<string> _chosen;
        private readonly List<string> _names = new List<string>();
        public bool IsOpen { get { return _panel.activeSelf; } }

        private void Awake()
        {
            _panel.SetActive(false);
            _files.onValueChanged.AddListener(index => _name.text = _names[index]);
            _confirm.onClick.AddListener(Confirm); _cancel.onClick.AddListener(Close);
        }
        /// <summary>
        /// Opening starts with the first listed file; saving starts with an empty name.
        /// </summary>
        public void Show(string directory, bool save, Action<string> chosen, params string[] extensions)
        {
            _directory = directory; _save = save; _chosen = chosen; _extensions = extensions; _names.Clear();
            if (Directory.Exists(directory)) _names.AddRange(Directory.EnumerateFiles(directory).Where(Matches).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            _files.ClearOptions(); _files.AddOptions(_names);
            _name.SetTextWithoutNotify(save || _names.Count == 0 ? "" : _names[0]);
            _title.text = (save ? "Save to " : "Open from ") + directory; _error.text = ""; _panel.SetActive(true);
        }
        private void Close() { _panel.SetActive(false); }
        private bool Matches(string path) { return _extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Saving adds the first extension when the name has none of them.
        /// </summary>
        private void Confirm()
        {
            try {
                if (string.IsNullOrWhiteSpace(_name.text)) throw new ArgumentException("Pick or type a file name.");
                var path = Path.GetFullPath(Path.Combine(_directory, _name.text.Trim())); if (_save && !Matches(path)) path += _extensions[0];
                _chosen(path); Close();
            } catch (Exception ex) { _error.text = ex.Message; }
        }
    }
}
