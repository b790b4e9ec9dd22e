/*
 * Holds update data as public fields only, with no behaviour: a parent number, target, two hashes,
 * version and files.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace TalbeTix {
    public sealed class UpdatePlan {
        public int Parent;
        public string Target;
        public string OriginalHash;
        public string NewHash;
        public string Version;
        public string[] OpenFiles;
    }
}
