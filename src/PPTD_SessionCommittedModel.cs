/*
 * Holds in-memory state for a PPTD command run: preview rows, a session naming the drawing objects
 * it owns, and links from row keys to drawn entities. PPTDPreviewStore keeps one active command,
 * one current session and its rows. BeginSession and ReplaceAll reset them and AddRow appends,
 * with each change raising DataChanged so listeners re-read through GetRows, which returns copies.
 * PPTDSessionRegistry keeps sessions by key so they can be looked up later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace OBRENIX
{
    /// <summary>
    /// Every value is held as already-formatted text.
    /// </summary>
    internal sealed class PPTDPreviewRow
    {
        public string RowId { get; set; }
        public string STT { get; set; }
        public string Name { get; set; }
        public string X { get; set; }
        public string Y { get; set; }
        public string Z { get; set; }
        public string Length { get; set; }
    }

    internal sealed class PPTDSession
    {
        /// <summary>
        /// A new 32-hex-digit GUID per instance, used as the PPTDSessionRegistry key.
        /// </summary>
        public string SessionKey { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Command { get; set; }
        public string SourceKind { get; set; } = "Polyline";
        public bool SourcePolylineOwnedByPlugin { get; set; } = false;
        public ObjectId SourcePolylineId { get; set; } = ObjectId.Null;
        public ObjectId TableGroupId { get; set; } = ObjectId.Null;
        public ObjectId InfoGroupId { get; set; } = ObjectId.Null;
        public ObjectId DrawGroupId { get; set; } = ObjectId.Null;
        public ObjectId MasterGroupId { get; set; } = ObjectId.Null;
        /// <summary>
        /// Keys are compared case-insensitively.
        /// </summary>
        public Dictionary<string, string> CustomNames { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<ObjectId> DrawEntityIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> TableEntityIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> InfoEntityIds { get; set; } = new List<ObjectId>();
        public Dictionary<string, string> CustomZValues { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Point3d? TableBasePoint { get; set; }
    }

    internal static class PPTDPreviewStore
    {
        /// <summary>
        /// Also serves as the lock for ActiveCommand and the row list.
        /// </summary>
        private static readonly List<PPTDPreviewRow> _rows = new List<PPTDPreviewRow>();
        /// <summary>
        /// Used whenever a blank command name is passed.
        /// </summary>
        public static string ActiveCommand = "PPTD1";
        public static PPTDSession CurrentSession { get; private set; } = new PPTDSession { Command = "PPTD1" };

        /// <summary>
        /// Raised outside the lock, and exceptions from handlers are swallowed by RaiseChanged.
        /// </summary>
        public static event Action DataChanged;

        /// <summary>
        /// Returns deep copies, so callers can edit rows without touching the store.
        /// </summary>
        public static List<PPTDPreviewRow> GetRows()
        {
            lock (_rows)
            {
                return _rows.Select(x => new PPTDPreviewRow
                {
                    RowId = x.RowId,
                    STT = x.STT,
                    Name = x.Name,
                    X = x.X,
                    Y = x.Y,
                    Z = x.Z,
                    Length = x.Length
                }).ToList();
            }
        }

        /// <summary>
        /// Clears the rows, installs the session and removes draw links for the normalized command
        /// only.
        /// </summary>
        public static void BeginSession(string cmd, PPTDSession session = null)
        {
            lock (_rows)
            {
                ActiveCommand = string.IsNullOrWhiteSpace(cmd) ? "PPTD1" : cmd;
                _rows.Clear();
            }
            CurrentSession = session ?? new PPTDSession { Command = ActiveCommand };
            PPTDDrawLinkStore.Clear(ActiveCommand);
            RaiseChanged();
        }

        /// <summary>
        /// Replaces only the session and keeps the current rows.
        /// </summary>
        public static void SetSession(PPTDSession session)
        {
            CurrentSession = session ?? new PPTDSession { Command = ActiveCommand };
            RaiseChanged();
        }

        /// <summary>
        /// Stores the caller's instance itself; a null row is ignored.
        /// </summary>
        public static void AddRow(PPTDPreviewRow row)
        {
            if (row == null) return;
            lock (_rows)
            {
                _rows.Add(row);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Unlike BeginSession, this leaves the draw links in place.
        /// </summary>
        public static void ReplaceAll(string cmd, IEnumerable<PPTDPreviewRow> rows, PPTDSession session = null)
        {
            lock (_rows)
            {
                ActiveCommand = string.IsNullOrWhiteSpace(cmd) ? "PPTD1" : cmd;
                _rows.Clear();
                if (rows != null) _rows.AddRange(rows);
            }
            CurrentSession = session ?? new PPTDSession { Command = ActiveCommand };
            RaiseChanged();
        }

        internal sealed class PPTDDrawLink
        {
            public string Command { get; set; }
            public string RowKey { get; set; }
            public ObjectId NameTextId { get; set; } = ObjectId.Null;
            public ObjectId LengthTextId { get; set; } = ObjectId.Null;
            public ObjectId CircleId { get; set; } = ObjectId.Null;
        }

        internal static class PPTDDrawLinkStore
        {
            private static readonly List<PPTDDrawLink> _links = new List<PPTDDrawLink>();

            /// <summary>
            /// A blank command clears every link; otherwise only that command's links are removed,
            /// matched case-insensitively.
            /// </summary>
            public static void Clear(string cmd)
            {
                lock (_links)
                {
                    if (string.IsNullOrWhiteSpace(cmd))
                    {
                        _links.Clear();
                        return;
                    }
                    _links.RemoveAll(x => string.Equals(x.Command, cmd, StringComparison.OrdinalIgnoreCase));
                }
            }

            public static void Add(PPTDDrawLink link)
            {
                if (link == null) return;
                lock (_links)
                {
                    _links.Add(link);
                }
            }

            /// <summary>
            /// Returns copies of the matching links, compared case-insensitively.
            /// </summary>
            public static List<PPTDDrawLink> GetByCommand(string cmd)
            {
                lock (_links)
                {
                    return _links
                        .Where(x => string.Equals(x.Command, cmd, StringComparison.OrdinalIgnoreCase))
                        .Select(x => new PPTDDrawLink
                        {
                            Command = x.Command,
                            RowKey = x.RowKey,
                            NameTextId = x.NameTextId,
                            LengthTextId = x.LengthTextId,
                            CircleId = x.CircleId
                        })
                        .ToList();
                }
            }
        }

        private static void RaiseChanged()
        {
            try { DataChanged?.Invoke(); } catch { }
        }
    }

    internal static class PPTDSessionRegistry
    {
        private static readonly Dictionary<string, PPTDSession> _store = new Dictionary<string, PPTDSession>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A second save with the same key overwrites the first; a null session or blank key is
        /// ignored.
        /// </summary>
        public static void Save(PPTDSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.SessionKey)) return;
            _store[session.SessionKey] = session;
        }

        /// <summary>
        /// Returns null for a blank or unknown key.
        /// </summary>
        public static PPTDSession Get(string sessionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionKey)) return null;
            PPTDSession s;
            _store.TryGetValue(sessionKey, out s);
            return s;
        }
    }
}
