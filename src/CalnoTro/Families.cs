/*
 * Loads an optional per-grade map from item id to question family. The map is accepted only when
 * the file resolves inside the grades folder, matches the catalog entry's hash and passes every
 * field check. Each family is then spread to all items that share a prompt key. Any failed check
 * throws InvalidDataException instead of returning a partial map, and an entry with neither a path
 * nor a hash yields an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalnoTro
{
    public class SemanticFamilyEntry { public string id; public string family_id; public string topic_id; public string variant_of; }
    public class SemanticFamilyFile { public string format; public int grade; public int semester; public SemanticFamilyEntry[] questions; }
    public static class SemanticFamilies
    {
        public static Dictionary<string, string> Load(string root, CatalogEntry entry, IEnumerable<Item> items)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(entry.semantic_path) && string.IsNullOrEmpty(entry.semantic_sha256)) return result;
            // The trailing separator makes the prefix test below reject sibling folders whose
            // names merely begin with "grades".
            string gradesDir = Path.GetFullPath(Path.Combine(root, "grades")) + Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(entry.semantic_path) || Path.IsPathRooted(entry.semantic_path) || entry.semantic_path.Contains(":")) throw new InvalidDataException("مسار عائلات الأسئلة غير صالح.");
            string path = Path.GetFullPath(Path.Combine(gradesDir, entry.semantic_path.Replace('/', Path.DirectorySeparatorChar)));
            // The file must also exist, be at most 5,000,000 bytes and hash to the catalog value,
            // so a path given without a hash fails here.
            if (!path.StartsWith(gradesDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length > 5000000 || Bank.Hash(path) != entry.semantic_sha256) throw new InvalidDataException("ملف عائلات الأسئلة لا يطابق البصمة المعتمدة.");
            SemanticFamilyFile file = Store.Read<SemanticFamilyFile>(path);
            var ids = new HashSet<string>(items.Select(x => x.Id));
            // A file with more entries than there are distinct item ids cannot be valid, so it is
            // rejected before the per-entry loop.
            if (file == null || file.format != "elrador-semantic-families-v1" || file.grade != entry.grade || file.semester != 1 || file.questions == null || file.questions.Length > ids.Count) throw new InvalidDataException("هوية ملف عائلات الأسئلة غير صحيحة.");
            foreach (var q in file.questions)
            {
                if (q == null || !ids.Contains(q.id ?? "") || result.ContainsKey(q.id) || string.IsNullOrWhiteSpace(q.family_id) || q.family_id.Length > 200 || q.family_id.Any(char.IsControl) || (q.topic_id != null && q.topic_id.Length > 200) || (q.variant_of != null && !ids.Contains(q.variant_of))) throw new InvalidDataException("بيانات عائلة السؤال غير صالحة أو مكررة.");
                result.Add(q.id, q.family_id);
            }
            // Example: items A, B and C share a prompt key and only A maps to f1, so B and C also
            // get f1. If A maps to f1 and B to f2, the load throws.
            foreach (var exact in items.GroupBy(QuestionSelection.PromptKey))
            {
                var groups = exact.Where(q => result.ContainsKey(q.Id)).Select(q => result[q.Id]).Distinct().ToArray();
                if (groups.Length > 1) throw new InvalidDataException("النص المتطابق منسوب إلى عائلات متعارضة.");
                if (groups.Length == 1) foreach (var q in exact) result[q.Id] = groups[0];
            }
            return result;
        }
    }
}
