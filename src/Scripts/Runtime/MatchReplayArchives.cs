/*
 * Describes a table of adjustable settings and reads or writes each one on a MagicTuning instance.
 * Every setting names a public MagicTuning field and carries a range, step, unit, hint and page
 * placement. All is built once from private factory helpers. On first use, each entry's Field
 * property resolves the FieldInfo by reflection and caches it in a dictionary shared by every
 * instance. Get and Set go through that FieldInfo and expose every field as a float, with booleans
 * carried as 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Torrinex
{
    /// <summary>
    /// One MagicTuning setting. <see cref="Field"/> is resolved by reflection and cached.
    /// </summary>
    public sealed class StakesSetting
    {
        public string field;      // MagicTuning field name
        public string label;
        public string unit;
        public string hint;
        public float min;
        public float max;
        public float step;
        /// <summary>
        /// Set only by the toggle factories, whose entries always have a range of 0 to 1 with step
        /// 1.
        /// </summary>
        public bool toggle;
        /// <summary>
        /// Page index for ordinary entries. Values used in All run from -1 to 5, against the six
        /// entries of Pages, and entries built through the Base factories always have -1.
        /// </summary>
        public int page;
        /// <summary>
        /// Placement for entries built through BaseToggle or BaseSlider, and -1 for every other
        /// entry. The values used in All are 0, 2 and 13, and 13 lies beyond the length of Pages.
        /// </summary>
        public int basePage = -1;

        /// <summary>
        /// Builds a boolean entry with range 0 to 1 and step 1 and no unit, matching the 0 or 1
        /// that Get returns for bool fields.
        /// </summary>
        private static StakesSetting Toggle(int page, string field, string label, string hint) => new StakesSetting { page = page, field = field, label = label, hint = hint, min = 0f, max = 1f, step = 1f, toggle = true };
        /// <summary>
        /// Builds through Toggle with page -1 and then records basePage, so a base entry never also
        /// carries an ordinary page.
        /// </summary>
        private static StakesSetting BaseToggle(int basePage, string field, string label, string hint) { StakesSetting setting = Toggle(-1, field, label, hint); setting.basePage = basePage; return setting; }
        /// <summary>
        /// Same pattern as BaseToggle: page is forced to -1 and only basePage places the entry.
        /// </summary>
        private static StakesSetting BaseSlider(int basePage, string field, string label, float min, float max, float step, string unit, string hint) { StakesSetting setting = Slider(-1, field, label, min, max, step, unit, hint); setting.basePage = basePage; return setting; }
        /// <summary>
        /// Leaves toggle false and basePage at its default of -1.
        /// </summary>
        private static StakesSetting Slider(int page, string field, string label, float min, float max, float step, string unit, string hint) =>
            new StakesSetting { page = page, field = field, label = label, min = min, max = max, step = step, unit = unit, hint = hint };

        /// <summary>
        /// Six page titles; the ordinary page values 0 to 5 used in All fall within this array.
        /// </summary>
        public static readonly string[] Pages = { caa.eei.BNM(), caa.eei.BNm(), caa.eei.BNN(), caa.eei.BNn(), caa.eei.BNO(), caa.eei.BNo() };

        /// <summary>
        /// Built once, when the class is first initialized. Entries are not grouped by page: page 1
        /// sliders appear in several separate runs, and two plain sliders have page -1 with
        /// basePage -1. Any grouping by page has to filter the table rather than rely on its order.
        /// </summary>
        public static readonly StakesSetting[] All =
        {
            Toggle(0, caa.eei.BNP(), caa.eei.BNp(), caa.eei.BNQ()),
            Toggle(0, caa.eei.BNq(), caa.eei.BNR(), caa.eei.BNr()),
            Toggle(0, caa.eei.BNS(), caa.eei.BNs(), caa.eei.BNT()),
            Toggle(0, caa.eei.BNt(), caa.eei.aSy(), caa.eei.BNU()),
            Toggle(0, caa.eei.BNu(), caa.eei.aSZ(), caa.eei.BNV()),
            Toggle(0, caa.eei.BNv(), caa.eei.BNW(), caa.eei.BNw()),
            Toggle(0, caa.eei.BNX(), caa.eei.BNx(), caa.eei.BNY()),
            Toggle(0, caa.eei.BNy(), caa.eei.BNZ(), caa.eei.BNz()),
            Toggle(0, caa.eei.BnA(), caa.eei.Bna(), caa.eei.BnB()),
            Slider(1, caa.eei.Bnb(), caa.eei.BnC(), 3f, 15f, 0.25f, caa.eei.Cg(), caa.eei.Bnc()),
            Slider(1, caa.eei.BnD(), caa.eei.Bnd(), 2f, 80f, 1f, caa.eei.BnE(), caa.eei.Bne()),
            Slider(1, caa.eei.BnF(), caa.eei.Bnf(), 2f, 120f, 1f, caa.eei.BnE(), caa.eei.BnG()),
            Slider(1, caa.eei.Bng(), caa.eei.BnH(), 2f, 120f, 1f, caa.eei.BnE(), caa.eei.Bnh()),
            Slider(1, caa.eei.BnI(), caa.eei.Bni(), 0f, 1f, 0.05f, caa.eei.E(), caa.eei.BnJ()),
            Slider(1, caa.eei.Bnj(), caa.eei.BnK(), 0f, 60f, 0.5f, caa.eei.BnE(), caa.eei.Bnk()),
            Slider(1, caa.eei.BnL(), caa.eei.Bnl(), 0f, 80f, 1f, caa.eei.BnE(), caa.eei.BnM()),
            Slider(1, caa.eei.Bnm(), caa.eei.BnN(), 0f, 1f, 0.02f, caa.eei.CM(), caa.eei.Bnn()),

            Slider(1, caa.eei.BnO(), caa.eei.Bno(), 0f, 6f, 0.1f, caa.eei.BnP(), caa.eei.Bnp()),
            Slider(1, caa.eei.BnQ(), caa.eei.Bnq(), 0f, 10f, 0.1f, caa.eei.BnP(), caa.eei.BnR()),

            Slider(1, caa.eei.Bnr(), caa.eei.BnS(), 90f, 7200f, 30f, caa.eei.Bns(), caa.eei.BnT()),
            Slider(1, caa.eei.Bnt(), caa.eei.BnU(), 45f, 1440f, 15f, caa.eei.Bnu(), caa.eei.BnV()),
            Slider(1, caa.eei.Bnv(), caa.eei.BnW(), 0f, 40f, 0.5f, caa.eei.BnP(), caa.eei.Bnw()),
            Slider(1, caa.eei.BnX(), caa.eei.Bnx(), 0f, 10f, 0.1f, caa.eei.BnP(), caa.eei.BnY()),

            Slider(2, caa.eei.Bny(), caa.eei.BnZ(), 0.5f, 8f, 0.1f, caa.eei.Cn(), caa.eei.Bnz()),
            Slider(2, caa.eei.BOA(), caa.eei.BOa(), 10f, 180f, 5f, caa.eei.dU(), caa.eei.BOB()),
            Slider(2, caa.eei.BOb(), caa.eei.BOC(), 0.2f, 1f, 0.02f, caa.eei.Cn(), caa.eei.BOc()),
            Slider(2, caa.eei.BOD(), caa.eei.BOd(), 1f, 3f, 0.05f, caa.eei.Cn(), caa.eei.BOE()),
            Slider(2, caa.eei.BOe(), caa.eei.BOF(), 1f, 40f, 0.5f, caa.eei.Cg(), caa.eei.BOf()),

            Slider(3, caa.eei.BOG(), caa.eei.BOg(), 5f, 200f, 1f, caa.eei.BnE(), caa.eei.BOH()),
            Slider(3, caa.eei.BOh(), caa.eei.BOI(), 0.05f, 0.6f, 0.01f, caa.eei.CM(), caa.eei.BOi()),
            Slider(3, caa.eei.BOJ(), caa.eei.BOj(), 0f, 1.5f, 0.05f, caa.eei.CM(), caa.eei.BOK()),
            Slider(3, caa.eei.BOk(), caa.eei.BOL(), 0f, 5f, 0.05f, caa.eei.CM(), caa.eei.BOl()),
            Slider(3, caa.eei.BOM(), caa.eei.BOm(), 0f, 14f, 0.25f, caa.eei.E(), caa.eei.BON()),
            Slider(3, caa.eei.BOn(), caa.eei.BOO(), 0f, 20f, 0.5f, caa.eei.Cg(), caa.eei.BOo()),
            Slider(3, caa.eei.BOP(), caa.eei.BOp(), 0f, 3f, 0.1f, caa.eei.CM(), caa.eei.BOQ()),
            Toggle(3, caa.eei.BOq(), caa.eei.BOR(), caa.eei.BOr()),

            Slider(4, caa.eei.BOS(), caa.eei.BOs(), 0.5f, 6f, 0.1f, caa.eei.Cn(), caa.eei.BOT()),
            Slider(4, caa.eei.BOt(), caa.eei.BOU(), 10f, 180f, 5f, caa.eei.dU(), caa.eei.BOu()),
            Slider(4, caa.eei.BOV(), caa.eei.BOv(), 0.02f, 0.6f, 0.01f, caa.eei.CM(), caa.eei.BOW()),
            Slider(4, caa.eei.BOw(), caa.eei.BOX(), 0f, 1.5f, 0.05f, caa.eei.CM(), caa.eei.BOx()),
            Slider(4, caa.eei.BOY(), caa.eei.BOy(), 0f, 3f, 0.05f, caa.eei.CM(), caa.eei.BOZ()),
            Slider(-1, caa.eei.BOz(), caa.eei.BoA(), 0f, 10f, 0.25f, caa.eei.E(), caa.eei.Boa()),
            Slider(4, caa.eei.BoB(), caa.eei.Bob(), 0f, 30f, 0.5f, caa.eei.Cg(), caa.eei.BoC()),
            Slider(4, caa.eei.Boc(), caa.eei.BoD(), 0f, 3f, 0.05f, caa.eei.kD(), caa.eei.Bod()),
            Slider(4, caa.eei.BoE(), caa.eei.Boe(), 0f, 1f, 0.05f, caa.eei.kD(), caa.eei.BoF()),
            Slider(-1, caa.eei.Bof(), caa.eei.BoG(), 0f, 30f, 0.5f, caa.eei.Cg(), caa.eei.Bog()),

            Slider(5, caa.eei.BoH(), caa.eei.Boh(), 0f, 1f, 0.05f, caa.eei.E(), caa.eei.BoI()),
            Slider(5, caa.eei.Boi(), caa.eei.BoJ(), 0f, 2f, 0.01f, caa.eei.BnP(), caa.eei.Boj()),
            Slider(5, caa.eei.BoK(), caa.eei.Bok(), 0f, 2f, 0.01f, caa.eei.BnP(), caa.eei.BoL()),
            Slider(5, caa.eei.Bol(), caa.eei.BoM(), 0.1f, 1f, 0.05f, caa.eei.E(), caa.eei.Bom()),
            Slider(5, caa.eei.BoN(), caa.eei.Bon(), 0f, 1f, 0.05f, caa.eei.E(), caa.eei.BoO()),

            Slider(1, caa.eei.Boo(), caa.eei.BoP(), 0f, 200f, 1f, caa.eei.Cg(), caa.eei.Bop()),
            Slider(1, caa.eei.BoQ(), caa.eei.Boq(), 0f, 20f, 0.25f, caa.eei.BnE(), caa.eei.BoR()),
            Slider(4, caa.eei.Bor(), caa.eei.BoS(), 0f, 10f, 0.25f, caa.eei.Cg(), caa.eei.Bos()),
            Toggle(4, caa.eei.BoT(), caa.eei.Bot(), caa.eei.BoU()),
            Slider(1, caa.eei.Bou(), caa.eei.BoV(), 0f, 80f, 1f, caa.eei.BnE(), caa.eei.Bov()),
            Slider(1, caa.eei.BoW(), caa.eei.Bow(), 0f, 1.5f, 0.05f, caa.eei.CM(), caa.eei.BoX()),
            Slider(1, caa.eei.Box(), caa.eei.BoY(), 20f, 170f, 5f, caa.eei.dU(), caa.eei.Boy()),
            Slider(1, caa.eei.BoZ(), caa.eei.Boz(), 0f, 70f, 5f, caa.eei.dU(), caa.eei.BPA()),
            BaseSlider(13, caa.eei.BPa(), caa.eei.BPB(), 0f, 1.5f, 0.05f, caa.eei.Cn(), caa.eei.BPb()),
            BaseSlider(13, caa.eei.BPC(), caa.eei.BPc(), 5f, 120f, 5f, caa.eei.BnE(), caa.eei.BPD()),
            BaseSlider(13, caa.eei.BPd(), caa.eei.BPE(), 0f, 20f, 0.5f, caa.eei.Cg(), caa.eei.BPe()),
            BaseSlider(13, caa.eei.BPF(), caa.eei.BPf(), 0f, 1f, 0.05f, caa.eei.kD(), caa.eei.BPG()),
            BaseSlider(13, caa.eei.BPg(), caa.eei.BPH(), 0f, 2f, 0.05f, caa.eei.CM(), caa.eei.BPh()),
            BaseSlider(0, caa.eei.BPI(), caa.eei.BPi(), 0f, 80f, 1f, caa.eei.BPJ(), caa.eei.BPj()),
            BaseSlider(0, caa.eei.BPK(), caa.eei.BPk(), 0f, 20f, 0.25f, caa.eei.BnP(), caa.eei.BPL()),
            BaseSlider(0, caa.eei.BPl(), caa.eei.BPM(), 0f, 300f, 5f, caa.eei.BnE(), caa.eei.BPm()),
            BaseToggle(2, caa.eei.BPN(), caa.eei.BPn(), caa.eei.BPO()),
            BaseSlider(0, caa.eei.BPo(), caa.eei.BPP(), 1f, 6f, 1f, caa.eei.E(), caa.eei.BPp()),
            BaseSlider(0, caa.eei.BPQ(), caa.eei.BPq(), 1f, 10f, 0.5f, caa.eei.CM(), caa.eei.BPR()),
            BaseToggle(13, caa.eei.BPr(), caa.eei.BPS(), caa.eei.BPs()),
            BaseSlider(13, caa.eei.BPT(), caa.eei.BPt(), 0f, 80f, 5f, caa.eei.dU(), caa.eei.BPU()),
            BaseToggle(13, caa.eei.BPu(), caa.eei.BPV(), caa.eei.BPv()),
            BaseSlider(13, caa.eei.BPW(), caa.eei.BPw(), 0f, 150f, 5f, caa.eei.dU(), caa.eei.BPX()),
            BaseSlider(13, caa.eei.BPx(), caa.eei.BPY(), 0f, 5f, 0.05f, caa.eei.CM(), caa.eei.BPy()),
            BaseSlider(13, caa.eei.BPZ(), caa.eei.BPz(), 0f, 5f, 0.05f, caa.eei.CM(), caa.eei.BpA()),
            BaseSlider(13, caa.eei.Bpa(), caa.eei.BpB(), 0.1f, 10f, 0.1f, caa.eei.Cg(), caa.eei.Bpb()),
            Slider(1, caa.eei.BpC(), caa.eei.Bpc(), 0f, 6f, 0.1f, caa.eei.Cg(), caa.eei.BpD()),

            BaseToggle(0, caa.eei.Bpd(), caa.eei.BpE(), caa.eei.Bpe()),
        };

        /// <summary>
        /// Static, so one cache is shared by every setting. It is keyed by field name, so entries
        /// naming the same field reuse one lookup. Only successful lookups are stored.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        public FieldInfo Field
        {
            get
            {
                // A null field name makes TryGetValue throw ArgumentNullException before any
                // reflection runs.
                if (!fields.TryGetValue(field, out FieldInfo f))
                {
                    // Type.GetField with only a name searches public fields, so a private or
                    // misspelled MagicTuning field is not found.
                    f = typeof(MagicTuning).GetField(field);
                    // The missing name is appended to the message. Because failures are not
                    // cached, every later access to Field repeats the lookup and throws again.
                    if (f == null) throw new InvalidOperationException(caa.eei.BNl() + field);
                    fields[field] = f;
                }
                return f;
            }
        }
        /// <summary>
        /// For an instance field, t must be non-null, or FieldInfo.GetValue throws.
        /// </summary>
        public float Get(MagicTuning t)
        {
            object v = Field.GetValue(t);
            // A bool maps to 1 or 0. Other types go through Convert.ToSingle: an int field holding
            // 3 reads as 3f, and a value that is not IConvertible throws InvalidCastException.
            return v is bool b ? (b ? 1f : 0f) : Convert.ToSingle(v);
        }
        /// <summary>
        /// The value is written as given, with no clamping to min and max and no rounding to step.
        /// </summary>
        public void Set(MagicTuning t, float value)
        {
            // For bool fields, anything above 0.5 is true, so 0.5 writes false and 0.51 writes
            // true, and Get then reads back 0 or 1. Other fields receive the boxed float.
            // Reflection widens it to double but rejects narrowing, for example into an int field,
            // with ArgumentException. So a field that Get can read is not necessarily writable
            // here.
            if (Field.FieldType == typeof(bool)) Field.SetValue(t, value > 0.5f);
            else Field.SetValue(t, value);
        }
    }
}
