/*
 * Maps composite string keys to string values through a dictionary that the static constructor
 * fills once, from encoded string pairs, when the type is first used. Three properties expose
 * fixed encoded strings. FindTranslation joins two or three caller parts with separator strings
 * into one key and returns the mapped value, or null when the key is absent. The dictionary uses
 * the default string comparer, so lookups are ordinal and case-sensitive, and the parts and
 * separators must match a stored key exactly. Nothing outside the static constructor adds or
 * removes entries.
 */
using System.Collections.Generic;

namespace Valranor.Cloud.Core
{
	internal static class LookupTable
	{
		/// <summary>
		/// Each property resolves its string again on every read; no result is cached in this
		/// class.
		/// </summary>
		public static string PrimaryValue
		{
			get
			{
				return Module.ay<string>(3314813300u);
			}
		}

		public static string SecondaryValue
		{
			get
			{
				return Module.ay<string>(1990699530u);
			}
		}

		public static string TertiaryValue
		{
			get
			{
				return Module.bb<string>(1816711254u);
			}
		}

		/// <summary>
		/// Runs once, before the first use of any member, and adds 205 entries. Dictionary.Add
		/// throws on a duplicate key, so a repeated key here would surface as a
		/// TypeInitializationException and leave every member of the type unusable for the rest of
		/// the process.
		/// </summary>
		static LookupTable()
		{
			LookupTable._translations = new Dictionary<string, string>();
			// An entry can only be found if its key equals a string FindTranslation can build from
			// two or three parts. The order of these Add calls has no effect on lookups.
			LookupTable._translations.Add(Module.az<string>(3929571613u), Module.ay<string>(3711695598u));
			LookupTable._translations.Add(Module.ax<string>(3560721498u), Module.ba<string>(3464910162u));
			LookupTable._translations.Add(Module.ba<string>(2973594080u), Module.ay<string>(4071449740u));
			LookupTable._translations.Add(Module.bb<string>(2477087052u), Module.ba<string>(1859648567u));
			LookupTable._translations.Add(Module.ay<string>(1365770801u), Module.ba<string>(2380466056u));
			LookupTable._translations.Add(Module.ay<string>(2424709984u), Module.bb<string>(1785137972u));
			LookupTable._translations.Add(Module.ba<string>(381264414u), Module.bb<string>(2621552915u));
			LookupTable._translations.Add(Module.ba<string>(1791773939u), Module.bb<string>(3586647080u));
			LookupTable._translations.Add(Module.az<string>(821313383u), Module.ax<string>(1165559755u));
			LookupTable._translations.Add(Module.az<string>(1396229298u), Module.ay<string>(3672808277u));
			LookupTable._translations.Add(Module.az<string>(3963375746u), Module.ay<string>(1421463035u));
			LookupTable._translations.Add(Module.az<string>(246397468u), Module.ax<string>(304536399u));
			LookupTable._translations.Add(Module.bb<string>(1817904301u), Module.ay<string>(4240285607u));
			LookupTable._translations.Add(Module.ax<string>(3738480339u), Module.ay<string>(2374295245u));
			LookupTable._translations.Add(Module.bb<string>(1062808657u), Module.az<string>(1190208570u));
			LookupTable._translations.Add(Module.ba<string>(2097209765u), Module.az<string>(2327747988u));
			LookupTable._translations.Add(Module.ay<string>(160078159u), Module.ay<string>(3527813983u));
			LookupTable._translations.Add(Module.ay<string>(349237269u), Module.az<string>(335517455u));
			LookupTable._translations.Add(Module.bb<string>(257966996u), Module.az<string>(3735843297u));
			LookupTable._translations.Add(Module.bb<string>(1352933430u), Module.ay<string>(2600582511u));
			LookupTable._translations.Add(Module.az<string>(4018691600u), Module.ay<string>(2789741621u));
			LookupTable._translations.Add(Module.ax<string>(4029153509u), Module.ba<string>(123073623u));
			LookupTable._translations.Add(Module.ay<string>(2826869777u), Module.ay<string>(1313596897u));
			LookupTable._translations.Add(Module.ay<string>(575524535u), Module.az<string>(667535406u));
			LookupTable._translations.Add(Module.ba<string>(564258705u), Module.ay<string>(2277956525u));
			LookupTable._translations.Add(Module.ba<string>(1352138799u), Module.az<string>(3526749466u));
			LookupTable._translations.Add(Module.ay<string>(2315084681u), Module.ax<string>(2180518711u));
			LookupTable._translations.Add(Module.ay<string>(63739439u), Module.az<string>(3539041878u));
			LookupTable._translations.Add(Module.az<string>(2109434848u), Module.ay<string>(4206675781u));
			LookupTable._translations.Add(Module.az<string>(1214793394u), Module.ax<string>(431124485u));
			LookupTable._translations.Add(Module.ay<string>(3071721121u), Module.bb<string>(790856619u));
			LookupTable._translations.Add(Module.ba<string>(1377204299u), Module.bb<string>(3235761837u));
			LookupTable._translations.Add(Module.ax<string>(2060979171u), Module.az<string>(77253976u));
			LookupTable._translations.Add(Module.ba<string>(165882751u), Module.ax<string>(1196008207u));
			LookupTable._translations.Add(Module.ax<string>(307637337u), Module.ba<string>(1098383915u));
			LookupTable._translations.Add(Module.ay<string>(2908162749u), Module.ba<string>(1750514753u));
			LookupTable._translations.Add(Module.ay<string>(3683363267u), Module.ay<string>(2756131795u));
			LookupTable._translations.Add(Module.bb<string>(3371876371u), Module.az<string>(4163127441u));
			LookupTable._translations.Add(Module.az<string>(2733520411u), Module.ax<string>(3796276305u));
			LookupTable._translations.Add(Module.ay<string>(541914709u), Module.bb<string>(3646214503u));
			LookupTable._translations.Add(Module.ax<string>(1103816181u), Module.az<string>(2994856993u));
			LookupTable._translations.Add(Module.az<string>(1565249963u), Module.bb<string>(2246529702u));
			LookupTable._translations.Add(Module.ay<string>(2509521286u), Module.az<string>(3566699805u));
			LookupTable._translations.Add(Module.ax<string>(1247178962u), Module.bb<string>(3550301610u));
			LookupTable._translations.Add(Module.az<string>(1061015417u), Module.ax<string>(358808092u));
			LookupTable._translations.Add(Module.ba<string>(1238569078u), Module.ax<string>(386155606u));
			LookupTable._translations.Add(Module.ay<string>(2583777598u), Module.bb<string>(43196287u));
			LookupTable._translations.Add(Module.ba<string>(2809893359u), Module.bb<string>(622252786u));
			LookupTable._translations.Add(Module.ax<string>(2016010292u), Module.ax<string>(2931728676u));
			LookupTable._translations.Add(Module.ax<string>(211921038u), Module.ay<string>(729314654u));
			LookupTable._translations.Add(Module.ay<string>(1845705236u), Module.bb<string>(1990364305u));
			LookupTable._translations.Add(Module.az<string>(187885684u), Module.ay<string>(653299177u));
			LookupTable._translations.Add(Module.ax<string>(3229027057u), Module.ba<string>(2327449091u));
			LookupTable._translations.Add(Module.ay<string>(4198666693u), Module.ay<string>(3271435221u));
			LookupTable._translations.Add(Module.bb<string>(800678025u), Module.ay<string>(1020089979u));
			LookupTable._translations.Add(Module.az<string>(821190556u), Module.az<string>(2269236204u));
			LookupTable._translations.Add(Module.ax<string>(3208728089u), Module.az<string>(2263089998u));
			LookupTable._translations.Add(Module.ax<string>(3236075603u), Module.ax<string>(4151793987u));
			LookupTable._translations.Add(Module.bb<string>(2876525265u), Module.ay<string>(1548679988u));
			LookupTable._translations.Add(Module.ax<string>(557289236u), Module.ba<string>(1996947765u));
			LookupTable._translations.Add(Module.bb<string>(3471368405u), Module.bb<string>(205834885u));
			LookupTable._translations.Add(Module.bb<string>(3857406071u), Module.ax<string>(598310507u));
			LookupTable._translations.Add(Module.ax<string>(4004906933u), Module.ax<string>(1387440805u));
			LookupTable._translations.Add(Module.az<string>(590585004u), Module.ax<string>(3878318847u));
			LookupTable._translations.Add(Module.ay<string>(1302069479u), Module.az<string>(587511901u));
			LookupTable._translations.Add(Module.ay<string>(1622936300u), Module.ay<string>(3495963322u));
			LookupTable._translations.Add(Module.ax<string>(82232014u), Module.bb<string>(2619166821u));
			LookupTable._translations.Add(Module.ax<string>(1011624155u), Module.az<string>(1995607210u));
			LookupTable._translations.Add(Module.bb<string>(705958179u), Module.ba<string>(726623403u));
			LookupTable._translations.Add(Module.bb<string>(3022184175u), Module.ax<string>(851063344u));
			LookupTable._translations.Add(Module.ay<string>(1111151204u), Module.ay<string>(3078757781u));
			LookupTable._translations.Add(Module.bb<string>(1686838985u), Module.az<string>(2862590737u));
			LookupTable._translations.Add(Module.ba<string>(3839770558u), Module.ba<string>(534543379u));
			LookupTable._translations.Add(Module.bb<string>(2179526967u), Module.az<string>(636681549u));
			LookupTable._translations.Add(Module.ax<string>(2989524642u), Module.bb<string>(1551917498u));
			LookupTable._translations.Add(Module.ax<string>(1185435388u), Module.ba<string>(2631121056u));
			LookupTable._translations.Add(Module.ba<string>(3647690534u), Module.ax<string>(2128501286u));
			LookupTable._translations.Add(Module.ay<string>(4113068654u), Module.ba<string>(4071131988u));
			LookupTable._translations.Add(Module.ba<string>(792734170u), Module.az<string>(1469860943u));
			LookupTable._translations.Add(Module.ay<string>(2050882522u), Module.ax<string>(1281151687u));
			LookupTable._translations.Add(Module.ay<string>(2371749343u), Module.bb<string>(4029589045u));
			LookupTable._translations.Add(Module.ax<string>(2883658859u), Module.ay<string>(1047635573u));
			LookupTable._translations.Add(Module.az<string>(1838756130u), Module.ba<string>(2182614102u));
			LookupTable._translations.Add(Module.bb<string>(330657936u), Module.az<string>(1549761621u));
			LookupTable._translations.Add(Module.ax<string>(765073194u), Module.ba<string>(344227216u));
			LookupTable._translations.Add(Module.ba<string>(1360796694u), Module.ax<string>(348235273u));
			LookupTable._translations.Add(Module.ay<string>(3903586301u), Module.ay<string>(3562396237u));
			LookupTable._translations.Add(Module.az<string>(1814171306u), Module.bb<string>(3114240897u));
			LookupTable._translations.Add(Module.bb<string>(234745043u), Module.ba<string>(2212115509u));
			LookupTable._translations.Add(Module.bb<string>(2679650261u), Module.ay<string>(420947679u));
			LookupTable._translations.Add(Module.ba<string>(2372930265u), Module.bb<string>(4095121703u));
			LookupTable._translations.Add(Module.az<string>(390710482u), Module.bb<string>(2953988393u));
			LookupTable._translations.Add(Module.bb<string>(2310592283u), Module.az<string>(2754909305u));
			LookupTable._translations.Add(Module.ay<string>(4212925704u), Module.ay<string>(1885564985u));
			LookupTable._translations.Add(Module.ay<string>(1733534031u), Module.ay<string>(1260636256u));
			LookupTable._translations.Add(Module.az<string>(1623516093u), Module.ay<string>(3304258310u));
			LookupTable._translations.Add(Module.az<string>(2761055511u), Module.az<string>(2152335463u));
			LookupTable._translations.Add(Module.ba<string>(2809679440u), Module.ba<string>(4088875616u));
			LookupTable._translations.Add(Module.ay<string>(1090041224u), Module.az<string>(716582227u));
			LookupTable._translations.Add(Module.ay<string>(10778798u), Module.ax<string>(761972256u));
			LookupTable._translations.Add(Module.ax<string>(2337131914u), Module.ax<string>(3252850298u));
			LookupTable._translations.Add(Module.az<string>(442953233u), Module.bb<string>(3598577550u));
			LookupTable._translations.Add(Module.bb<string>(719081696u), Module.ba<string>(3970869988u));
			LookupTable._translations.Add(Module.ax<string>(3382539322u), Module.bb<string>(2134553138u));
			LookupTable._translations.Add(Module.az<string>(3388214177u), Module.ay<string>(1561179834u));
			LookupTable._translations.Add(Module.az<string>(3966203195u), Module.bb<string>(670528726u));
			LookupTable._translations.Add(Module.ax<string>(1633145096u), Module.bb<string>(3824362712u));
			LookupTable._translations.Add(Module.ba<string>(3572494034u), Module.ba<string>(556722914u));
			LookupTable._translations.Add(Module.bb<string>(1330904524u), Module.ay<string>(2601554939u));
			LookupTable._translations.Add(Module.ax<string>(1674166367u), Module.ba<string>(717537670u));
			LookupTable._translations.Add(Module.ay<string>(1427712958u), Module.ax<string>(2832488104u));
			LookupTable._translations.Add(Module.ba<string>(4029872802u), Module.ay<string>(1030830660u));
			LookupTable._translations.Add(Module.az<string>(2499718929u), Module.ba<string>(522785600u));
			LookupTable._translations.Add(Module.ba<string>(2175292230u), Module.ba<string>(4077117837u));
			LookupTable._translations.Add(Module.ba<string>(3585801755u), Module.az<string>(1417495365u));
			LookupTable._translations.Add(Module.ay<string>(830144132u), Module.ba<string>(2471856242u));
			LookupTable._translations.Add(Module.az<string>(2853248601u), Module.bb<string>(2882490500u));
			LookupTable._translations.Add(Module.az<string>(4015372843u), Module.ba<string>(3649240476u));
			LookupTable._translations.Add(Module.bb<string>(775069978u), Module.ba<string>(1518725485u));
			LookupTable._translations.Add(Module.bb<string>(1354126477u), Module.ba<string>(1285600194u));
			LookupTable._translations.Add(Module.az<string>(1684978153u), Module.ax<string>(2319510549u));
			LookupTable._translations.Add(Module.az<string>(1116208444u), Module.bb<string>(985068499u));
			LookupTable._translations.Add(Module.bb<string>(2400539941u), Module.ba<string>(74278646u));
			LookupTable._translations.Add(Module.ba<string>(2234295044u), Module.ay<string>(2228514214u));
			LookupTable._translations.Add(Module.bb<string>(100100586u), Module.ba<string>(3644804569u));
			LookupTable._translations.Add(Module.ba<string>(3153488487u), Module.ba<string>(1645602927u));
			LookupTable._translations.Add(Module.ax<string>(1256905111u), Module.ba<string>(1154286845u));
			LookupTable._translations.Add(Module.bb<string>(3446953405u), Module.ay<string>(2625396512u));
			LookupTable._translations.Add(Module.az<string>(4058396285u), Module.ax<string>(1830779570u));
			LookupTable._translations.Add(Module.ba<string>(3988613616u), Module.ay<string>(941528600u));
			LookupTable._translations.Add(Module.ay<string>(789497646u), Module.ay<string>(600338536u));
			LookupTable._translations.Add(Module.az<string>(347564213u), Module.bb<string>(197206526u));
			LookupTable._translations.Add(Module.ba<string>(1133657252u), Module.ay<string>(2454801480u));
			LookupTable._translations.Add(Module.ay<string>(1716729118u), Module.ax<string>(2787519225u));
			LookupTable._translations.Add(Module.az<string>(1737220904u), Module.bb<string>(3737078178u));
			LookupTable._translations.Add(Module.bb<string>(857582324u), Module.ay<string>(1564698164u));
			LookupTable._translations.Add(Module.ba<string>(3852864360u), Module.bb<string>(1307959601u));
			LookupTable._translations.Add(Module.ay<string>(713482169u), Module.ay<string>(524323059u));
			LookupTable._translations.Add(Module.bb<string>(3752864819u), Module.ba<string>(2374480207u));
			LookupTable._translations.Add(Module.ax<string>(1953843383u), Module.bb<string>(294312466u));
			LookupTable._translations.Add(Module.az<string>(310686977u), Module.ba<string>(506591914u));
			LookupTable._translations.Add(Module.az<string>(2318283025u), Module.ba<string>(1785788090u));
			LookupTable._translations.Add(Module.ba<string>(1930409160u), Module.ax<string>(546293082u));
			LookupTable._translations.Add(Module.az<string>(3535723121u), Module.ax<string>(2364056093u));
			LookupTable._translations.Add(Module.ba<string>(1833033125u), Module.ay<string>(342200609u));
			LookupTable._translations.Add(Module.ba<string>(4128798779u), Module.ba<string>(2489599870u));
			LookupTable._translations.Add(Module.bb<string>(4042989592u), Module.ay<string>(1419703870u));
			LookupTable._translations.Add(Module.ay<string>(2536094452u), Module.az<string>(676509061u));
			LookupTable._translations.Add(Module.ax<string>(1745636090u), Module.ba<string>(1405155764u));
			LookupTable._translations.Add(Module.ba<string>(2421725242u), Module.az<string>(2075385061u));
			LookupTable._translations.Add(Module.bb<string>(151039650u), Module.ba<string>(3959112209u));
			LookupTable._translations.Add(Module.ba<string>(3467796127u), Module.ay<string>(3292730892u));
			LookupTable._translations.Add(Module.ay<string>(114154178u), Module.bb<string>(3754057866u));
			LookupTable._translations.Add(Module.az<string>(3790913497u), Module.ba<string>(2743354754u));
			LookupTable._translations.Add(Module.ay<string>(3140699938u), Module.ay<string>(2497207131u));
			LookupTable._translations.Add(Module.bb<string>(681543179u), Module.bb<string>(2418712676u));
			LookupTable._translations.Add(Module.bb<string>(1775316566u), Module.ax<string>(495122327u));
			LookupTable._translations.Add(Module.az<string>(722605606u), Module.bb<string>(762862478u));
			LookupTable._translations.Add(Module.ba<string>(2955850452u), Module.ba<string>(1447964892u));
			LookupTable._translations.Add(Module.bb<string>(3079088474u), Module.bb<string>(2500031975u));
			LookupTable._translations.Add(Module.ax<string>(2886759797u), Module.ba<string>(2367158335u));
			LookupTable._translations.Add(Module.ba<string>(1740092997u), Module.az<string>(3600258284u));
			LookupTable._translations.Add(Module.az<string>(1026965630u), Module.ay<string>(1890842480u));
			LookupTable._translations.Add(Module.ay<string>(566728710u), Module.ax<string>(2483595633u));
			LookupTable._translations.Add(Module.ax<string>(4058755291u), Module.ay<string>(2382304333u));
			LookupTable._translations.Add(Module.ay<string>(3498694915u), Module.ax<string>(3184058178u));
			LookupTable._translations.Add(Module.ba<string>(3345354592u), Module.ax<string>(1837828116u));
			LookupTable._translations.Add(Module.ax<string>(3412987774u), Module.ba<string>(460896821u));
			LookupTable._translations.Add(Module.bb<string>(1261792725u), Module.ay<string>(2779186631u));
			LookupTable._translations.Add(Module.bb<string>(2162547279u), Module.az<string>(4150589375u));
			LookupTable._translations.Add(Module.ba<string>(1015651624u), Module.ax<string>(3911868237u));
			LookupTable._translations.Add(Module.ay<string>(906159609u), Module.ax<string>(2565638175u));
			LookupTable._translations.Add(Module.az<string>(243692846u), Module.ax<string>(1906334494u));
			LookupTable._translations.Add(Module.ax<string>(1017963624u), Module.bb<string>(4017935605u));
			LookupTable._translations.Add(Module.ax<string>(2835726635u), Module.bb<string>(752402085u));
			LookupTable._translations.Add(Module.ba<string>(3581151929u), Module.ax<string>(1961029522u));
			LookupTable._translations.Add(Module.bb<string>(1074100140u), Module.ba<string>(2725397207u));
			LookupTable._translations.Add(Module.ba<string>(3741966685u), Module.ba<string>(2234081125u));
			LookupTable._translations.Add(Module.ay<string>(332618047u), Module.bb<string>(253471838u));
			LookupTable._translations.Add(Module.ay<string>(1391557230u), Module.ax<string>(2002050793u));
			LookupTable._translations.Add(Module.bb<string>(3214286991u), Module.bb<string>(2828249325u));
			LookupTable._translations.Add(Module.ba<string>(2166206497u), Module.ay<string>(162023015u));
			LookupTable._translations.Add(Module.az<string>(212961816u), Module.az<string>(1645641949u));
			LookupTable._translations.Add(Module.ay<string>(482889836u), Module.az<string>(517321840u));
			LookupTable._translations.Add(Module.bb<string>(2908375577u), Module.ay<string>(766628501u));
			LookupTable._translations.Add(Module.ax<string>(3430323397u), Module.ax<string>(939445355u));
			LookupTable._translations.Add(Module.ba<string>(3640154743u), Module.ax<string>(3888182589u));
			LookupTable._translations.Add(Module.ay<string>(974351689u), Module.ay<string>(2185321826u));
			LookupTable._translations.Add(Module.ax<string>(1513319814u), Module.az<string>(2017610239u));
			LookupTable._translations.Add(Module.az<string>(2291239233u), Module.ba<string>(3950026476u));
			LookupTable._translations.Add(Module.az<string>(3441071063u), Module.ax<string>(1082808136u));
			LookupTable._translations.Add(Module.ax<string>(194437266u), Module.ax<string>(4260474966u));
			LookupTable._translations.Add(Module.ba<string>(3356898452u), Module.ba<string>(2602955672u));
			LookupTable._translations.Add(Module.ba<string>(3619525150u), Module.ay<string>(3414856041u));
			LookupTable._translations.Add(Module.ay<string>(2676783679u), Module.ax<string>(3843637045u));
			LookupTable._translations.Add(Module.ba<string>(997694077u), Module.az<string>(4277323560u));
			LookupTable._translations.Add(Module.ax<string>(6528941u), Module.ax<string>(3642054963u));
			LookupTable._translations.Add(Module.az<string>(1704030906u), Module.ba<string>(2043764962u));
			LookupTable._translations.Add(Module.ax<string>(2968939932u), Module.ay<string>(273407483u));
			LookupTable._translations.Add(Module.ax<string>(491735647u), Module.bb<string>(2780889402u));
			LookupTable._translations.Add(Module.bb<string>(2137493292u), Module.ba<string>(1713263636u));
			LookupTable._translations.Add(Module.ax<string>(3683076234u), Module.ax<string>(3454146638u));
			LookupTable._translations.Add(Module.ax<string>(2565775768u), Module.bb<string>(4003342011u));
			LookupTable._translations.Add(Module.ay<string>(2164998583u), Module.ax<string>(3252564556u));
			// A new entry goes into this list. Its key must not repeat any key above, or type
			// initialization fails.
			LookupTable._translations.Add(Module.ax<string>(1602410902u), Module.bb<string>(2669189868u));
		}

		/// <summary>
		/// Builds first + separator + second and looks that key up. For example, with parts "a" and
		/// "b" and separator S, the key is "a" + S + "b". If no such key was added, null is
		/// returned rather than an exception. A null part contributes nothing, so a null first
		/// gives S + "b".
		/// </summary>
		public static string FindTranslation(string first, string second)
		{
			string text;
			if (!LookupTable._translations.TryGetValue(JoinKey(first, Module.bb<string>(4084661310u), second), out text))
			{
				return null;
			}
			return text;
		}

		public static string FindTranslation(string first, string second, string third)
		{
			string text;
			// The five pieces are concatenated in order, so parts "a", "b", "c" with separators S1
			// and S2 give "a" + S1 + "b" + S2 + "c". Both separators are resolved separately from
			// the one used by the two-part overload.
			if (!LookupTable._translations.TryGetValue(ConcatKey(new string[]
			{
				first,
				Module.az<string>(1494937075u),
				second,
				Module.ax<string>(2518129286u),
				third
			}), out text))
			{
				return null;
			}
			return text;
		}

		/// <summary>
		/// Plain concatenation, in which null arguments act as empty strings.
		/// </summary>
		internal static string JoinKey(string first, string separator, string second)
		{
			return first + separator + second;
		}

		/// <summary>
		/// string.Concat treats null elements as empty, but the array itself must not be null.
		/// </summary>
		internal static string ConcatKey(string[] parts)
		{
			return string.Concat(parts);
		}

		/// <summary>
		/// readonly only prevents reassigning the field, not calls to Add. The contents stay fixed
		/// because no member outside the static constructor modifies them.
		/// </summary>
		private static readonly Dictionary<string, string> _translations;
	}
}
