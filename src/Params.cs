/*
 * Carries project parameter definitions, project phases and per-element parameter values from one
 * Revit document to another, with helpers for family parameters and fixed lists of built-in
 * parameters. Read walks the parameter bindings and the given elements into a ParamsDto. Each
 * value in it is a one-letter type tag, a colon, then text. Build replays the DTO in three
 * transactions, one after another: definitions through a throwaway shared parameter file, then
 * phases, then values. Values come last because phase values need the name-to-phase map built in
 * the second step, and elements are found through Rebuild.NewIds, which must already hold the
 * rebuilt ids. Val, ReadBips and ApplyBips use the same tagged format for single parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static class Params
    {
        /// <summary>
        /// Built-in parameters given by raw number. Wherever this array is passed as ApplyBips'
        /// order argument, its order matters, because values are set one after another in that
        /// order.
        /// </summary>
        public static readonly BuiltInParameter[] WallShape =
        {
            (BuiltInParameter)(-1019100),
            (BuiltInParameter)(-1019101),
            (BuiltInParameter)(-1019110),
            (BuiltInParameter)(-1019102),
            (BuiltInParameter)(-1019103),
        };

        /// <summary>
        /// Built-in parameters Read copies from every element. Each is stored under '@' plus the
        /// parameter's integer value, the key form Build parses back.
        /// </summary>
        static readonly BuiltInParameter[] Copied =
        {
            BuiltInParameter.ALL_MODEL_MARK,
            BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
        };

        #region Phased values

        /// <summary>
        /// Collects phase names in document order and every bound definition that has a data type.
        /// For each given element it also collects the values worth carrying. A definition that
        /// throws while being read is skipped on its own by the catch. Elements that no longer
        /// exist, and elements where no value was found, get no entry in Values.
        /// </summary>
        public static ParamsDto Read(Document doc, IEnumerable<long> elementIds)
        {
            var r = new ParamsDto();
            foreach (Phase ph in doc.Phases) r.Phases.Add(ph.Name);

            var projectNames = ProjectNames(doc);
            // Names of instance-bound parameters. Every element is later probed for each of them,
            // since its category list is not checked here.
            var instanceNames = new HashSet<string>();
            var it = ((DefinitionBindingMap)doc.ParameterBindings).ForwardIterator();
            while (it.MoveNext())
            {
                try
                {
                    if (!(it.Key is InternalDefinition d)) continue;
                    var def = new ParamDefDto
                    {
                        Name = d.Name,
                        DataType = d.GetDataType()?.TypeId,
                        Group = d.GetGroupTypeId()?.TypeId,
                        Instance = it.Current is InstanceBinding,
                    };
                    // A definition with no data type is left out entirely, because Build forges
                    // the spec back from this id.
                    if (string.IsNullOrEmpty(def.DataType)) continue;
                    // Category ids are stored as numbers. Build resolves them again in the target
                    // and drops any category that does not exist there.
                    foreach (Category c in ((ElementBinding)it.Current).Categories) def.Categories.Add(RevitCompat.get_Value(c.Id));
                    r.Defs.Add(def);
                    if (def.Instance) instanceNames.Add(def.Name);
                }
                catch { }
            }

            // Materialised once so that Count can feed the progress tick without enumerating the
            // sequence a second time.
            var ids = elementIds as IList<long> ?? elementIds.ToList();
            int i = 0;
            foreach (var id in ids)
            {
                Log.Tick(i++, ids.Count);
                var e = doc.GetElement(RevitCompat.Id(id));
                if (e == null) continue;
                Dictionary<string, string> vals = null;
                // Stores a value under the element's id. The element's dictionary is created only
                // on its first non-null value. A later value under the same name replaces the
                // earlier one.
                void Put(string n, string v)
                {
                    if (v == null) return;
                    if (vals == null) r.Values[id] = vals = new Dictionary<string, string>();
                    vals[n] = v;
                }

                foreach (var b in Copied)
                {
                    var p = e.get_Parameter(b);
                    if (p != null) Put("@" + (int)b, Val(p));
                }

                // Phases are stored by name, the created one first, so it is written first and a
                // demolished phase is not refused as coming before it
                foreach (var b in new[] { BuiltInParameter.PHASE_CREATED, BuiltInParameter.PHASE_DEMOLISHED })
                {
                    // A phase is kept as its name tagged 'p:', because element ids differ between
                    // documents; Build maps the name to a target phase. An invalid id, or an id
                    // that does not resolve to a Phase, is skipped.
                    var phaseId = e.get_Parameter(b)?.AsElementId();
                    if (phaseId != null && phaseId != ElementId.InvalidElementId && doc.GetElement(phaseId) is Phase ph)
                        Put("@" + (int)b, "p:" + ph.Name);
                }

                // Project-bound instance parameters are looked up by name. When the element lacks
                // one, Val gets null and returns null, so Put drops it.
                foreach (var n in instanceNames) Put(n, Val(e.LookupParameter(n)));
                // Family instances also carry their own family-defined values. OwnValues leaves
                // out built-in and project-bound names, so it repeats nothing read above.
                if (e is FamilyInstance)
                    foreach (var kv in OwnValues(e, projectNames)) Put(kv.Key, kv.Value);
            }
            return r;
        }

        #endregion

        #region Rebuild

        /// <summary>
        /// Recreates what Read collected and counts results on the tallies T returns for each
        /// heading. While definitions are made, the application's shared parameter file setting
        /// points to a fresh empty temp file. The finally block restores the previous setting and
        /// deletes the file, even when a step throws.
        /// </summary>
        internal static void Build(
            Application app,
            Document doc,
            ParamsDto d,
            Func<string, Rebuild.Tally> T)
        {
            if (d == null) return;
            var td = T("Project parameters");
            var saved = app.SharedParametersFilename;
            // The name is unique per run, so it cannot meet a leftover file from an earlier run.
            var placeholder = Path.Combine(Path.GetTempPath(), "cam_params_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                using (var t = new Transaction(doc, "CAM parameters"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    // With no definitions the shared parameter file is never switched, but the
                    // transaction still starts and commits.
                    if (d.Defs.Count > 0)
                    {
                        // OpenSharedParameterFile is called on this path right after the switch,
                        // so the file must exist first.
                        File.WriteAllText(placeholder, "");
                        app.SharedParametersFilename = placeholder;
                        var grp = app.OpenSharedParameterFile().Groups.Create("ConvertAnyModel");
                        // Names already bound in the target. A definition with one of these names
                        // counts as made, without comparing its data type, group or categories.
                        var have = new HashSet<string>();
                        var it = ((DefinitionBindingMap)doc.ParameterBindings).ForwardIterator();
                        while (it.MoveNext()) if (it.Key != null) have.Add(it.Key.Name);
                        foreach (var def in d.Defs)
                        {
                            try
                            {
                                if (have.Contains(def.Name)) { td.Made++; continue; }   // user already has it
                                // Each definition is created in the temp group with its data type
                                // forged back from the stored id. It is then bound to those of its
                                // categories that exist here.
                                var extDef = grp.Definitions.Create(
                                    new ExternalDefinitionCreationOptions(def.Name, RevitCompat.Forge(def.DataType)));
                                var cats = app.Create.NewCategorySet();
                                foreach (var cid in def.Categories)
                                {
                                    var c = Category.GetCategory(doc, RevitCompat.Id(cid));
                                    // Categories that are missing here, or that do not take bound
                                    // parameters, are dropped silently. The definition fails only
                                    // when none are left.
                                    if (c != null && c.AllowsBoundParameters) cats.Insert(c);
                                }
                                if (cats.IsEmpty) { td.Fail("'" + def.Name + "': none of its categories exist here"); continue; }
                                var bind = def.Instance
                                    ? (Binding)app.Create.NewInstanceBinding(cats)
                                    : app.Create.NewTypeBinding(cats);
                                // A definition read with no group is inserted without one;
                                // otherwise its group id is forged back as well. Insert returning
                                // false is reported as not bound.
                                var ok = def.Group == null
                                    ? doc.ParameterBindings.Insert(extDef, bind)
                                    : doc.ParameterBindings.Insert(extDef, bind, RevitCompat.Forge(def.Group));
                                if (ok) td.Made++; else td.Fail("'" + def.Name + "' not bound");
                            }
                            catch (Exception ex) { td.Fail("'" + def.Name + "': " + ex.Message); }
                        }
                    }
                    // Committed before any value is set, so the new parameters exist when
                    // LookupParameter asks for them in the values transaction.
                    Preprocessor.Commit(t);
                }

                var tv = T("Parameter values");
                var tp = T("Phases");
                // Maps a source phase name to a target phase id. The phases step fills it and 'p:'
                // values read from it.
                var map = new Dictionary<string, ElementId>();
                using (var t = new Transaction(doc, "CAM phases"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    // Phases cannot be added through the API: extra source phases are
                    // merged onto the existing ones by position, first and last kept distinct
                    var phs = doc.Phases.Cast<Phase>().ToList();
                    // Places n source phases onto pn existing ones. When n is at most pn, each
                    // phase goes to the same position. Otherwise the first and last phases keep
                    // the two ends, earlier middle phases take positions 1 to pn-2 in turn, and
                    // later middle phases fall on the last position.
                    int n = d.Phases.Count, pn = phs.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // Worked example with n = 5 and pn = 3: i = 0 gives 0, i = 1 gives min(1,
                        // 1) = 1, i = 2 gives min(2, 1) = 1, i = 3 (not below 2.5) gives 2, and i
                        // = 4 gives 2.
                        int pi = n <= pn ? i
                            : i == 0 ? 0
                            : i == n - 1 ? pn - 1
                            : i < n / 2.0 ? Math.Max(0, Math.Min(i, pn - 2))
                            : pn - 1;
                        // A target is renamed only when it is an end, or a middle position not
                        // already in map. In the example, i = 1 is kept. At i = 2, position 1 is
                        // already in map. At i = 3, the phase lands on the last position without
                        // being the last phase. So i = 2 and i = 3 are merged and reported as
                        // lossy.
                        bool kept = n <= pn || i == 0 || i == n - 1 || (pi > 0 && pi < pn - 1 && !map.ContainsValue(phs[pi].Id));
                        if (kept && phs[pi].Name != d.Phases[i])
                        {
                            // A rename that Revit refuses is ignored. The phase keeps its old name
                            // but still receives the mapping.
                            try { phs[pi].Name = d.Phases[i]; } catch { }
                        }
                        // Every source name is mapped, whether kept or merged, so 'p:' values of
                        // merged phases land on the phase they joined. A repeated source name
                        // keeps its last mapping.
                        map[d.Phases[i]] = phs[pi].Id;
                        // A merged phase is reported as joining the target's current name when the
                        // target is a middle phase. Otherwise it joins the first or last source
                        // phase, depending on which half it came from; in the example, i = 3 names
                        // the last source phase.
                        if (kept) tp.Made++;
                        else tp.Lossy("phase '" + d.Phases[i] +
                            "' joined '" + (pi > 0 && pi < pn - 1 ? phs[pi].Name : d.Phases.ElementAtOrDefault(i < n / 2.0 ? 0 : n - 1)) + "' (Revit's API cannot add phases)");
                    }
                    Preprocessor.Commit(t);
                }

                // Values go in last, after both earlier transactions have committed.
                using (var t = new Transaction(doc, "CAM parameter values"))
                {
                        t.Start();
                    Preprocessor.Attach(t);
                    int bi = 0;
                    foreach (var kv in d.Values)
                    {
                        Log.Tick(bi++, d.Values.Count);
                        // Source element ids are mapped through Rebuild.NewIds. Elements that were
                        // not rebuilt, or are gone, are skipped without counting a loss.
                        ElementId newId; if (!Rebuild.NewIds.TryGetValue(kv.Key, out newId)) continue;
                        var e = doc.GetElement(newId); if (e == null) continue;
                        foreach (var pv in kv.Value)
                        {
                            try
                            {
                                // A key starting with '@' holds a built-in parameter's integer
                                // value; any other key is a parameter name.
                                Parameter p = pv.Key.StartsWith("@")
                                    ? e.get_Parameter((BuiltInParameter)int.Parse(pv.Key.Substring(1)))
                                    : e.LookupParameter(pv.Key);
                                if (p == null) { tv.Loss++; Docs.Count("value: parameter missing on " + (e.Category?.Name ?? "?") + ": " + pv.Key); continue; }
                                // Read-only phase parameters of mullions are skipped without
                                // counting anything. Any other read-only parameter counts as a
                                // loss.
                                if (p.IsReadOnly && e is Mullion &&
                                    (pv.Key == "@" + (int)BuiltInParameter.PHASE_DEMOLISHED ||
                                     pv.Key == "@" + (int)BuiltInParameter.PHASE_CREATED)) continue;
                                if (p.IsReadOnly) { tv.Loss++; Docs.Count("value: read-only " + pv.Key); continue; }
                                // Every value is a tag letter, a colon, then the text, so the text
                                // starts at index 2.
                                var s = pv.Value.Substring(2);
                                bool ok = false;
                                // The tag must match the target's storage type. A mismatch or an
                                // unknown tag counts as not accepted. A parse error lands in the
                                // catch and counts as a loss.
                                switch (pv.Value[0])
                                {
                                    case 'd': ok = p.StorageType == StorageType.Double && p.Set(double.Parse(s, CultureInfo.InvariantCulture)); break;
                                    case 'i': ok = p.StorageType == StorageType.Integer && p.Set(int.Parse(s, CultureInfo.InvariantCulture)); break;
                                    case 's': ok = p.StorageType == StorageType.String && p.Set(s); break;
                                    // Phase values go through the name map from the phases step,
                                    // never through source ids. A name missing from the map fails
                                    // like a mismatch.
                                    case 'p': ok = p.StorageType == StorageType.ElementId && map.TryGetValue(s, out var pid) && p.Set(pid); break;
                                }
                                if (ok) tv.Made++; else { tv.Loss++; Docs.Count("value: not accepted " + pv.Key + " (" + p.StorageType + ")"); }
                            }
                            catch { tv.Loss++; }
                        }
                    }
                    Preprocessor.Commit(t);
                }
            }
            finally
            {
                // Restoring and deleting are guarded separately, so one failing does not skip the
                // other or replace an exception thrown by the body.
                try { app.SharedParametersFilename = saved; } catch { }
                try { File.Delete(placeholder); } catch { }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Adds each listed parameter the family document lacks, found by name. Its spec and group
        /// are forged from the stored ids, with Data as the group when none was read. Type values
        /// are then set on the current family type. Each parameter has its own try, so one failure
        /// does not stop the rest. Instance values are never set here.
        /// </summary>
        internal static void AddToFamily(Document fdoc, List<FamParamDto> ps)
        {
            if (ps == null) return;
            var fm = fdoc.FamilyManager;
            foreach (var fp in ps)
            {
                try
                {
                    var p = fm.get_Parameter(fp.Name);
                    if (p == null)
                        p = fm.AddParameter(fp.Name,
                            fp.Group != null ? RevitCompat.Forge(fp.Group) : GroupTypeId.Data,
                            RevitCompat.Forge(fp.Spec), fp.Instance);
                    // Only type parameters carry a stored value. FamilyManager sets values on its
                    // current type, so nothing is set when the family has no type.
                    if (!fp.Instance && fp.Value != null && fm.CurrentType != null) SetFam(fm, p, fp.Value);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets a tagged value only when the tag and the storage type agree: 'd' for double, 'i'
        /// for integer, 's' for string. Other tags, mismatches and parse errors leave the parameter
        /// unchanged.
        /// </summary>
        internal static void SetFam(FamilyManager fm, FamilyParameter fp, string v)
        {
            var s = v.Substring(2);
            try
            {
                if (v[0] == 'd' && fp.StorageType == StorageType.Double) fm.Set(fp, double.Parse(s, CultureInfo.InvariantCulture));
                else if (v[0] == 'i' && fp.StorageType == StorageType.Integer) fm.Set(fp, int.Parse(s, CultureInfo.InvariantCulture));
                else if (v[0] == 's' && fp.StorageType == StorageType.String) fm.Set(fp, s);
            }
            catch { }
        }

        #endregion

        #region Values

        /// <summary>
        /// Encodes a value as a tag letter, a colon and invariant-culture text, so it reads back
        /// the same under any locale. Doubles use round-trip format, so 0.1 gives "d:0.1". A null
        /// or unset parameter, an empty string, or ElementId and other storage gives null, which
        /// every caller here treats as nothing to carry.
        /// </summary>
        static string Val(Parameter p)
        {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.Double: return "d:" + p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.Integer: return "i:" + p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.String: var v = p.AsString(); return string.IsNullOrEmpty(v) ? null : "s:" + v;
                default: return null;
            }
        }

        /// <summary>
        /// Reads the listed built-in parameters into a dictionary keyed by the parameter's integer
        /// value, without the '@' that Read uses. Returns null rather than an empty dictionary when
        /// no parameter has a value. A parameter that throws counts as missing.
        /// </summary>
        public static Dictionary<string, string> ReadBips(Element e, BuiltInParameter[] bips)
        {
            Dictionary<string, string> r = null;
            foreach (var b in bips)
            {
                string v = null;
                try { v = Val(e.get_Parameter(b)); } catch { }
                if (v == null) continue;
                if (r == null) r = new Dictionary<string, string>();
                r[((int)b).ToString(CultureInfo.InvariantCulture)] = v;
            }
            return r;
        }

        /// <summary>
        /// Sets the stored values in the given order, skipping parameters with no stored entry.
        /// Returns null when everything went through, or else the names of the parameters that were
        /// not set, joined by commas.
        /// </summary>
        public static string ApplyBips(Element e, Dictionary<string, string> d, BuiltInParameter[] order)
        {
            if (d == null) return null;
            var failed = new List<string>();
            foreach (var b in order)
            {
                string v;
                if (!d.TryGetValue(((int)b).ToString(CultureInfo.InvariantCulture), out v)) continue;
                var p = e.get_Parameter(b);
                if (p == null || p.IsReadOnly)
                {
                    // A missing or read-only target counts as failed only when the stored value is
                    // not a plain zero. "i:0" and "d:0" (Val writes 0.0 as "d:0") pass silently.
                    if (v != "i:0" && v != "d:0") failed.Add(b.ToString());
                    continue;
                }
                try
                {
                    var s = v.Substring(2);
                    // Comparing encoded strings skips the Set when the target already holds
                    // exactly the stored value.
                    if (Val(p) == v)
                    {
                        // already what the source had
                        continue;
                    }
                    // Any tag other than 'd' or 'i' is set as the text after the colon.
                    bool ok = v[0] == 'd' ? p.Set(double.Parse(s, CultureInfo.InvariantCulture))
                            : v[0] == 'i' ? p.Set(int.Parse(s, CultureInfo.InvariantCulture))
                            : p.Set(s);
                    if (!ok) failed.Add(b.ToString());
                }
                catch { failed.Add(b.ToString()); }
            }
            return failed.Count == 0 ? null : string.Join(", ", failed);
        }

        /// <summary>
        /// Names of every project-bound definition. Read and FamilyParams use them to keep
        /// family-defined values apart from project parameters.
        /// </summary>
        public static HashSet<string> ProjectNames(Document doc)
        {
            var names = new HashSet<string>();
            var it = ((DefinitionBindingMap)doc.ParameterBindings).ForwardIterator();
            while (it.MoveNext()) if (it.Key != null) names.Add(it.Key.Name);
            return names;
        }

        /// <summary>
        /// Lists a family instance's own user parameters so they can be recreated in a family.
        /// Instance parameters are taken first, then the type's. Built-in parameters, project-bound
        /// names, ElementId or None storage, and definitions without a data type are left out. Each
        /// name is taken once, so an instance parameter hides a type parameter of the same name.
        /// Only type parameters keep their value.
        /// </summary>
        public static List<FamParamDto> FamilyParams(FamilyInstance fi, HashSet<string> projectNames)
        {
            var r = new List<FamParamDto>();
            var seen = new HashSet<string>();
            void Take(Parameter p, bool inst)
            {
                if (!(p.Definition is InternalDefinition d)) return;
                if (d.BuiltInParameter != BuiltInParameter.INVALID) return;
                if (projectNames.Contains(d.Name) || !seen.Add(d.Name)) return;
                var spec = d.GetDataType()?.TypeId;
                if (string.IsNullOrEmpty(spec) || p.StorageType == StorageType.ElementId ||
                    p.StorageType == StorageType.None) return;
                r.Add(new FamParamDto { Name = d.Name, Spec = spec, Group = d.GetGroupTypeId()?.TypeId, Instance = inst,
                    Value = inst ? null : Val(p) });
            }
            foreach (Parameter p in fi.Parameters) Take(p, true);
            if (fi.Symbol != null) foreach (Parameter p in fi.Symbol.Parameters) Take(p, false);
            return r;
        }

        /// <summary>
        /// Lazily yields the name and encoded value of each parameter that is writable, not built
        /// in, not project-bound, and has a value Val can encode.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> OwnValues(Element e, HashSet<string> projectNames)
        {
            foreach (Parameter p in e.Parameters)
            {
                if (!(p.Definition is InternalDefinition d)) continue;
                if (d.BuiltInParameter != BuiltInParameter.INVALID || projectNames.Contains(d.Name)) continue;
                if (p.IsReadOnly) continue;
                var v = Val(p);
                if (v != null) yield return new KeyValuePair<string, string>(d.Name, v);
            }
        }

        #endregion
    }
}
