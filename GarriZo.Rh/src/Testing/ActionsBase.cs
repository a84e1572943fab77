/*
 * Provides the selection routing and snapshot path naming that test actions share. Each instance
 * owns one scripted and one interactive selection service. On every access it hands out whichever
 * one matches the plug-in's scripted-mode flag, so GUIDs queued through ScriptedSelection wait in
 * the scripted service until it is used. The static helpers build a per-run folder and a short,
 * hash-suffixed file stem, and GetSnapshotFilePath joins them so files land where the E2E command
 * later searches for them.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace GarriZo.Testing
{
    public class ActionsBase
    {
        public static volatile bool IsFaulted = false;
        public ISelectionService CurrentSelectionService => _currentSelectionService;
        /// <summary>
        /// Evaluated on every read, so switching scripted mode mid-run changes the service handed
        /// out while both services keep their own state.
        /// </summary>
        protected ISelectionService _currentSelectionService => Rh.GarriZoPlugin.Instance.IsInScriptedMode ? _scriptedSelectionService : _interactiveSelectionService;
        protected ScriptedSelectionService _scriptedSelectionService { get; } = new ScriptedSelectionService();
        protected InteractiveSelectionService _interactiveSelectionService { get; } = new InteractiveSelectionService();
        public void ScriptedSelection(params string[] ids)
        {
            // Guid.Parse throws on any malformed id before anything is queued, and all ids reach
            // the queue together as one batch.
            Guid[] guids = new Guid[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                guids[i] = Guid.Parse(ids[i]);
            }
            _scriptedSelectionService.Enqueue(guids);
        }
        public void ClearScriptedSelectionQueue()
        {
            _scriptedSelectionService.Clear();
        }
        public static string GetSnapshotDirectory(string testRootPath, string rhinoMajorVersion, string timestamp)
        {
            return Path.Combine(testRootPath, $"R{rhinoMajorVersion}_{timestamp}");
        }
        public static string GetSnapshotFileStem(string testName)
        {
            // Characters invalid in file names become '_' before trimming; a null or
            // whitespace-only name falls back to "snapshot".
            string invalid = new string((testName ?? string.Empty)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
                .ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(invalid))
            {
                invalid = "snapshot";
            }

            // Add a deterministic suffix to avoid collisions between visually similar test names.
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(testName ?? string.Empty));
                string hashText = BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty);
                // Example: "OpenDocPanel_podium_a" is cut to "OpenDocPanel", followed by "_" and
                // eight hex characters from the first four hash bytes of the unmodified name.
                return (invalid.Length > 12 ? invalid.Substring(0, 12) : invalid) + "_" + hashText;
            }
        }
        public static string GetSnapshotFilePath(string testRootPath, string rhinoMajorVersion, string timestamp, string testName, string suffix)
        {
            string dir = GetSnapshotDirectory(testRootPath, rhinoMajorVersion, timestamp);
            string stem = GetSnapshotFileStem(testName);
            return Path.Combine(dir, stem + "_" + suffix);
        }
    }
}
