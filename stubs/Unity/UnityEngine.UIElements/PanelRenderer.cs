// Stands in for Unity (UnityEngine.UIElements.PanelRenderer: the scene component that shows a UXML file on a panel).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.UIElements
{
    /// <summary>Loads the UXML file named by uxmlPath into a tree on its own screen-sized panel when enabled, then
    /// calls each reload callback with (renderer, root, version). A callback registered after the load is called at once.</summary>
    public class PanelRenderer : MonoBehaviour
    {
        /// <summary>The UXML file, relative to the folder of the "Game" assembly (else the program's folder).</summary>
        public string uxmlPath = "UI/Hud.uxml";

        private readonly List<Action<PanelRenderer, VisualElement, int>> reloadCallbacks = new List<Action<PanelRenderer, VisualElement, int>>();
        private Panel panelImpl;

        /// <summary>The root of the loaded tree (null before the first load).</summary>
        public VisualElement rootVisualElement { get; private set; }

        /// <summary>Counts loads: 1 after the first.</summary>
        public int version { get; private set; }

        /// <summary>The panel showing the tree.</summary>
        public IPanel panel => panelImpl;

        public void RegisterUIReloadCallback(Action<PanelRenderer, VisualElement, int> callback)
        {
            if (callback == null || reloadCallbacks.Contains(callback)) return;
            reloadCallbacks.Add(callback);
            if (rootVisualElement != null) callback(this, rootVisualElement, version);
        }

        public void UnregisterUIReloadCallback(Action<PanelRenderer, VisualElement, int> callback)
        {
            reloadCallbacks.Remove(callback);
        }

        private void OnEnable()
        {
            if (rootVisualElement == null) Reload();
        }

        private void OnDestroy()
        {
            panelImpl?.Dispose();
            panelImpl = null;
        }

        /// <summary>The full path uxmlPath names.</summary>
        public string ResolvePath()
        {
            if (Path.IsPathRooted(uxmlPath)) return uxmlPath;
            string inGameFolder = Path.Combine(Resources.GameFolder(), uxmlPath);
            if (File.Exists(inGameFolder)) return inGameFolder;
            return Path.Combine(AppContext.BaseDirectory, uxmlPath);
        }

        /// <summary>(Re)reads the file into a new tree on the panel and calls the reload callbacks with the next version.</summary>
        public void Reload()
        {
            string path = ResolvePath();
            if (!File.Exists(path))
            {
                Debug.LogError("[PanelRenderer] UXML file not found: " + path);
                return;
            }
            VisualElement root;
            try
            {
                root = UxmlLoader.LoadFile(path);
            }
            catch (Exception e)
            {
                Debug.LogError("[PanelRenderer] Cannot read " + path + ": " + e.Message);
                return;
            }
            root.name = "PanelRoot";
            root.style.position = Position.Absolute;
            root.style.left = 0f;
            root.style.top = 0f;
            root.style.right = 0f;
            root.style.bottom = 0f;
            panelImpl?.Dispose();
            panelImpl = new Panel(root);
            rootVisualElement = root;
            version++;
            foreach (var cb in reloadCallbacks.ToArray())
            {
                try
                {
                    cb(this, root, version);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
