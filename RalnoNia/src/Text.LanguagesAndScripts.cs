using System.Numerics;

namespace RalnoNia;

public enum TextSourceKind : int
{
    ResourceIdentifier  = 0,
    String              = 1,
}

public enum TextEncoding : byte
{
    Undefined   = 0,
    Ascii       = 1,
    Utf8        = 2,
    Utf16       = 3,
    Utf32       = 4,
}

public enum TextCaseMode : int
{
    Normal     = 0,
    Uppercase  = 1,
    Lowercase  = 2,
    Capitalize = 3,
}

public enum TextLengthMode : int
{
    Pixels = 0,
    Em     = 1,
}

public enum WordWrap : int
{
    NoWrapAndNoBreak = 0,
    NoWrap           = 1,
    Word             = 2,
    WordWrap         = 2,
    Letter           = 3,
    Grapheme         = 3,
}

public struct TextInputEvent
{
    public StringView String;
}

// Tags are packed big-endian into a uint, padded with spaces.
public enum TextLanguage : uint
{
    // Special
    Unspecified = 0,
    
    // ISO 639-1 (2-letter language codes)
    Afar        = 1633755168, // "aa"

    // Commonly used languages (start with a to z)
    Abkhazian   = 1633820704, // "ab"
    Avestan     = 1634017312, // "ae"
    Afrikaans   = 1634082848, // "af"
    Akan        = 1634410528, // "ak"
    Amharic     = 1634541600, // "am"
    Aragonese   = 1634607136, // "an"
    Arabic      = 1634869280, // "ar"
    Assamese    = 1634934816, // "as"
    Avaric      = 1635131424, // "av"
    Aymara      = 1635328032, // "ay"
    Azerbaijani = 1635393568, // "az"
    
    Bashkir     = 1650532384, // "ba"
    Belarusian  = 1650794528, // "be"
    Bulgarian   = 1650925600, // "bg"
    Bihari      = 1650991136, // "bh"
    Bislama     = 1651056672, // "bi"
    Bambara     = 1651318816, // "bm"
    Bengali     = 1651384352, // "bn"
    Tibetan     = 1651449888, // "bo"
    Breton      = 1651646496, // "br"
    Bosnian     = 1651712032, // "bs"

    Catalan     = 1667309600, // "ca"
    Chechen     = 1667571744, // "ce"
    Chamorro    = 1667768352, // "ch"
    Corsican    = 1668227104, // "co"
    Cree        = 1668423712, // "cr"
    Czech       = 1668489248, // "cs"
    ChurchSlavic = 1668620320, // "cu"
    Chuvash     = 1668685856, // "cv"
    Welsh       = 1668882464, // "cy"

    Danish      = 1684086816, // "da"
    German      = 1684348960, // "de"
    Divehi      = 1685463072, // "dv", Maldivian, Dhivehi
    Dzongkha    = 1685725216, // "dz"

    Ewe         = 1701126176, // "ee"

    Greek       = 1701584928, // "el"
    English     = 1701716000, // "en"
    Esperanto   = 1701781536, // "eo"
    Spanish     = 1702043680, // "es"
    Estonian    = 1702109216, // "et"
    Basque      = 1702174752, // "eu"

    Persian     = 1717641248, // "fa"
    Fulah       = 1717968928, // "ff"
    Finnish     = 1718165536, // "fi"
    Fijian      = 1718231072, // "fj"
    Faroese     = 1718558752, // "fo"
    French      = 1718755360, // "fr"
    WesternFrisian = 1719214112, // "fy"

    Irish       = 1734418464, // "ga"
    ScottishGaelic = 1734615072, // "gd"
    Galician    = 1735139360, // "gl"
    Guarani     = 1735270432, // "gn"
    Gujarati    = 1735729184, // "gu"
    Manx        = 1735794720, // "gv"

    Hausa       = 1751195680, // "ha"
    Hebrew      = 1751457824, // "he"
    Hindi       = 1751719968, // "hi"
    HiriMotu    = 1752113184, // "ho"
    Croatian    = 1752309792, // "hr"
    Haitian     = 1752440864, // "ht", Haitian Creole
    Hungarian   = 1752506400, // "hu"
    Armenian    = 1752768544, // "hy"
    Herero      = 1752834080, // "hz"

    Interlingua = 1767972896, // "ia"
    Indonesian  = 1768169504, // "id"
    Interlingue = 1768235040, // "ie"
    Igbo        = 1768366112, // "ig"
    SichuanYi   = 1768497184, // "ii"
    Inupiaq     = 1768628256, // "ik"
    Ido         = 1768890400, // "io"
    Icelandic   = 1769152544, // "is"
    Italian     = 1769218080, // "it"
    Inuktitut   = 1769283616, // "iu"

    Japanese    = 1784750112, // "ja"
    Javanese    = 1786126368, // "jv"
    
    Georgian    = 1801527328, // "ka"
    Kongo       = 1801920544, // "kg", Kongo language
    Kikuyu      = 1802051616, // "ki", Gikuyu
    Kuanyama    = 1802117152, // "kj"
    Kazakh      = 1802182688, // "kk"
    Kalaallisut = 1802248224, // "kl", Greenlandic Inuit
    Khmer       = 1802313760, // "km", Central Khmer
    Kannada     = 1802379296, // "kn"
    Korean      = 1802444832, // "ko"
    Kanuri      = 1802641440, // "kr"
    Kashmiri    = 1802706976, // "ks"
    Kurdish     = 1802838048, // "ku"
    Komi        = 1802903584, // "kv"
    Cornish     = 1802969120, // "kw"
    Kyrgyz      = 1803100192, // "ky"
    
    Latin       = 1818304544, // "la"
    Luxembourgish = 1818370080, // "lb"
    Ganda       = 1818697760, // "lg"
    Limburgish  = 1818828832, // "li"
    Lingala     = 1819156512, // "ln"
    Lao         = 1819222048, // "lo"
    Lithuanian  = 1819549728, // "lt"
    LubaKatanga = 1819615264, // "lu", Luba-Katanga
    Latvian     = 1819680800, // "lv"

    Malagasy    = 1835474976, // "mg"
    Marshallese = 1835540512, // "mh"
    Maori       = 1835606048, // "mi"
    Macedonian  = 1835737120, // "mk"
    Malayalam   = 1835802656, // "ml"
    Mongolian   = 1835933728, // "mn"
    Marathi     = 1836195872, // "mr"
    Malay       = 1836261408, // "ms"
    Maltese     = 1836326944, // "mt"
    Burmese     = 1836654624, // "my"
    
    Nauru       = 1851858976, // "na"
    NorwegianBokmal = 1851924512, // "nb", Norwegian Bokmål
    NorthNdebele = 1852055584, // "nd"
    Nepali      = 1852121120, // "ne"
    Ndonga      = 1852252192, // "ng"
    Dutch       = 1852579872, // "nl"
    NorwegianNynorsk = 1852710944, // "nn"
    Norwegian   = 1852776480, // "no"
    SouthNdebele = 1852973088, // "nr"
    Navajo      = 1853235232, // "nv"
    Chichewa    = 1853431840, // "ny", Nyanja
    
    Occitan     = 1868767264, // "oc"
    Ojibwa      = 1869226016, // "oj"
    Oromo       = 1869422624, // "om"
    Odia        = 1869750304, // "or", Oriya
    Ossetian    = 1869815840, // "os"

    Punjabi     = 1885413408, // "pa"
    Pali        = 1885937696, // "pi"
    Polish      = 1886134304, // "pl"
    Pashto      = 1886593056, // "ps"
    Portuguese  = 1886658592, // "pt"
    
    Quechua     = 1903501344, // "qu"
    Romansh     = 1919754272, // "rm"
    Rundi       = 1919819808, // "rn"
    Romanian    = 1919885344, // "ro"
    Russian     = 1920278560, // "ru"
    Kinyarwanda = 1920409632, // "rw"

    Sanskrit    = 1935745056, // "sa"
    Sardinian   = 1935876128, // "sc"
    Sindhi      = 1935941664, // "sd"
    NorthernSami = 1936007200, // "se"
    Sango       = 1936138272, // "sg"
    SerboCroatian = 1936203808, // "sh"
    Sinhala     = 1936269344, // "si"
    Slovak      = 1936400416, // "sk"
    Slovenian   = 1936465952, // "sl"
    Samoan      = 1936531488, // "sm"
    Shona       = 1936597024, // "sn"
    Somali      = 1936662560, // "so"
    Albanian    = 1936793632, // "sq"
    Serbian     = 1936859168, // "sr"
    Swati       = 1936924704, // "ss"
    SouthernSotho = 1936990240, // "st"
    Sundanese   = 1937055776, // "su"
    Swedish     = 1937121312, // "sv"
    Swahili     = 1937186848, // "sw"

    Tamil       = 1952522272, // "ta"
    Telugu      = 1952784416, // "te"
    Tajik       = 1952915488, // "tg"
    Thai        = 1952981024, // "th"
    Tigrinya    = 1953046560, // "ti"
    Turkmen     = 1953177632, // "tk"
    Tagalog     = 1953243168, // "tl"
    Tswana      = 1953374240, // "tn"
    Tongan      = 1953439776, // "to", Tonga (Tonga Islands)
    Turkish     = 1953636384, // "tr"
    Tsonga      = 1953701920, // "ts"
    Tatar       = 1953767456, // "tt"
    Twi         = 1953964064, // "tw"
    Tahitian    = 1954095136, // "ty"

    Uyghur      = 1969692704, // "ug"
    Ukrainian   = 1969954848, // "uk"
    Urdu        = 1970413600, // "ur"
    Uzbek       = 1970937888, // "uz"

    Venda       = 1986338848, // "ve"
    Vietnamese  = 1986600992, // "vi"
    Volapuk     = 1986994208, // "vo", Volapük

    Walloon     = 2002853920, // "wa"
    Wolof       = 2003771424, // "wo"

    Xhosa       = 2020089888, // "xh"

    Yiddish     = 2036932640, // "yi"
    Yoruba      = 2037325856, // "yo"

    Zhuang      = 2053185568, // "za", Chuang
    Chinese     = 2053644320, // "zh"
    Zulu        = 2054496288, // "zu"
}

public enum TextScript : uint  // ISO 15924 4-letter code, packed big-endian
{
    // Special
    Unspecified = 0,

    // Alphabetic (starting with A)
    Adlam                       = 1097100397, // "Adlm"
    Afaka                       = 1097228651, // "Afak"
    CaucasianAlbanian           = 1097295970, // "Aghb"
    Ahom                        = 1097363309, // "Ahom"
    Arabic                      = 1098015074, // "Arab"
    ArabicNastaliq              = 1098015086, // "Aran"
    ImperialAramaic             = 1098018153, // "Armi"
    Armenian                    = 1098018158, // "Armn"
    Avestan                     = 1098281844, // "Avst"

    // B
    Balinese                    = 1113681001, // "Bali"
    Bamum                       = 1113681269, // "Bamu"
    BassaVah                    = 1113682803, // "Bass"
    Batak                       = 1113683051, // "Batk"
    Bengali                     = 1113943655, // "Beng"
    BeriaErfe                   = 1113944678, // "Berf"
    Bhaiksuki                   = 1114139507, // "Bhks"
    Blissymbols                 = 1114401139, // "Blis"
    Bopomofo                    = 1114599535, // "Bopo"
    Brahmi                      = 1114792296, // "Brah"
    Braille                     = 1114792297, // "Brai"
    Buginese                    = 1114990441, // "Bugi"
    Buhid                       = 1114990692, // "Buhd"

    // C
    Chakma                      = 1130457965, // "Cakm"
    CanadianAboriginalSyllabics = 1130458739, // "Cans"
    Carian                      = 1130459753, // "Cari"
    Cham                        = 1130914157, // "Cham"
    Cherokee                    = 1130915186, // "Cher"
    Chisoi                      = 1130916211, // "Chis"
    Chorasmian                  = 1130918515, // "Chrs"
    Cirth                       = 1130984052, // "Cirt"
    Coptic                      = 1131376756, // "Copt"
    CyproMinoan                 = 1131441518, // "Cpmn"
    Cypriot                     = 1131442804, // "Cprt"
    Cyrillic                    = 1132032620, // "Cyrl"
    CyrillicOldChurchSlavonic   = 1132032627, // "Cyrs"

    // D
    Devanagari                  = 1147500129, // "Deva"
    DivesAkuru                  = 1147756907, // "Diak"
    Dogra                       = 1148151666, // "Dogr"
    Deseret                     = 1148416628, // "Dsrt"
    Duployan                    = 1148547180, // "Dupl"

    // E
    EgyptianDemotic             = 1164409188, // "Egyd"
    EgyptianHieratic            = 1164409192, // "Egyh"
    EgyptianHieroglyphs         = 1164409200, // "Egyp"
    Elbasan                     = 1164730977, // "Elba"
    Elymaic                     = 1164736877, // "Elym"
    Ethiopic                    = 1165256809, // "Ethi"

    // G
    Garay                       = 1197568609, // "Gara"
    Khutsuri                    = 1197829995, // "Geok"
    Georgian                    = 1197830002, // "Geor"
    Glagolitic                  = 1198285159, // "Glag"
    GunjalaGondi                = 1198485095, // "Gong"
    MasaramGondi                = 1198485101, // "Gonm"
    Gothic                      = 1198486632, // "Goth"
    Grantha                     = 1198678382, // "Gran"
    Greek                       = 1198679403, // "Grek"
    Gujarati                    = 1198877298, // "Gujr"
    GurungKhema                 = 1198877544, // "Gukh"
    Gurmukhi                    = 1198879349, // "Guru"

    // H
    HanWithBopomofo             = 1214344802, // "Hanb", Han with Bopomofo
    Hangul                      = 1214344807, // "Hang"
    Han                         = 1214344809, // "Hani"
    Hanunoo                     = 1214344815, // "Hano"
    HanSimplified               = 1214344819, // "Hans"
    HanTraditional              = 1214344820, // "Hant"
    Hatran                      = 1214346354, // "Hatr"
    Hebrew                      = 1214603890, // "Hebr"
    Hiragana                    = 1214870113, // "Hira"
    AnatolianHieroglyphs        = 1215067511, // "Hluw"
    PahawhHmong                 = 1215131239, // "Hmng"
    NyiakengPuachueHmong        = 1215131248, // "Hmnp"
    HanTraditionalWithLatin     = 1215198316, // "Hntl", Han with Latin
    JapaneseSyllabaries         = 1215458164, // "Hrkt", Hiragana or Katakana
    OldHungarian                = 1215655527, // "Hung"

    // I
    Indus                       = 1231971443, // "Inds", Harappan/Indus
    OldItalic                   = 1232363884, // "Ital"

    // J
    Jamo                        = 1247898991, // "Jamo"
    Javanese                    = 1247901281, // "Java"
    Japanese                    = 1248878958, // "Jpan"
    Jurchen                     = 1249210979, // "Jurc"

    // K
    KayahLi                     = 1264675945, // "Kali"
    Katakana                    = 1264676449, // "Kana"
    Kawi                        = 1264678761, // "Kawi"
    Kharoshthi                  = 1265131890, // "Khar"
    Khmer                       = 1265134962, // "Khmr"
    Khojki                      = 1265135466, // "Khoj"
    KhitanLarge                 = 1265202284, // "Kitl"
    KhitanSmall                 = 1265202291, // "Kits"
    Kannada                     = 1265525857, // "Knda"
    Korean                      = 1265594981, // "Kore"
    Kpelle                      = 1265657196, // "Kpel"
    KiratRai                    = 1265787241, // "Krai"
    Kaithi                      = 1265920105, // "Kthi"

    // L
    TaiTham                     = 1281453665, // "Lana"
    Lao                         = 1281453935, // "Laoo"
    LatinFraktur                = 1281455206, // "Latf"
    LatinGaelic                 = 1281455207, // "Latg"
    Latin                       = 1281455214, // "Latn"
    Leke                        = 1281715045, // "Leke"
    Lepcha                      = 1281716323, // "Lepc"
    Limbu                       = 1281977698, // "Limb"
    LinearA                     = 1281977953, // "Lina"
    LinearB                     = 1281977954, // "Linb"
    Lisu                        = 1281979253, // "Lisu"
    Loma                        = 1282370913, // "Loma"
    Lycian                      = 1283023721, // "Lyci"
    Lydian                      = 1283023977, // "Lydi"

    // M
    Mahajani                    = 1298229354, // "Mahj"
    Makasar                     = 1298230113, // "Maka"
    Mandaic                     = 1298230884, // "Mand"
    Manichaean                  = 1298230889, // "Mani"
    Marchen                     = 1298231907, // "Marc"
    Mayan                       = 1298233697, // "Maya"
    Medefaidrin                 = 1298490470, // "Medf"
    MendeKikakui                = 1298493028, // "Mend"
    MeroiticCursive             = 1298494051, // "Merc"
    MeroiticHieroglyphs         = 1298494063, // "Mero"
    Malayalam                   = 1298954605, // "Mlym"
    Modi                        = 1299145833, // "Modi"
    Mongolian                   = 1299148391, // "Mong"
    Moon                        = 1299148654, // "Moon"
    Mro                         = 1299345263, // "Mroo"
    MeeteiMayek                 = 1299473769, // "Mtei"
    Multani                     = 1299541108, // "Mult"
    Myanmar                     = 1299803506, // "Mymr"

    // N
    NagMundari                  = 1315006317, // "Nagm"
    Nandinagari                 = 1315008100, // "Nand"
    OldNorthArabian             = 1315009122, // "Narb"
    Nabataean                   = 1315070324, // "Nbat"
    Newa                        = 1315272545, // "Newa"
    NaxiDongba                  = 1315660898, // "Nkdb"
    NaxiGeba                    = 1315661666, // "Nkgb"
    NKo                         = 1315663727, // "Nkoo"
    Nushu                       = 1316186229, // "Nshu"

    // O
    Ogham                       = 1332175213, // "Ogam"
    OlChiki                     = 1332503403, // "Olck"
    OlOnal                      = 1332633967, // "Onao"
    OldTurkic                   = 1332898664, // "Orkh"
    Odia                        = 1332902241, // "Orya"
    Osage                       = 1332963173, // "Osga"
    Osmanya                     = 1332964705, // "Osma"
    OldUyghur                   = 1333094258, // "Ougr"

    // P
    Palmyrene                   = 1348562029, // "Palm"
    PauCinHau                   = 1348564323, // "Pauc"
    ProtoCuneiform              = 1348695406, // "Pcun"
    ProtoElamite                = 1348824173, // "Pelm"
    OldPermic                   = 1348825709, // "Perm"
    PhagsPa                     = 1349017959, // "Phag"
    InscriptionalPahlavi        = 1349020777, // "Phli"
    PsalterPahlavi              = 1349020784, // "Phlp"
    BookPahlavi                 = 1349020790, // "Phlv"
    Phoenician                  = 1349021304, // "Phnx"
    Klingon                     = 1349087588, // "Piqd"
    Miao                        = 1349284452, // "Plrd"
    InscriptionalParthian       = 1349678185, // "Prti"
    ProtoSinaitic               = 1349740910, // "Psin"
    PrivateUseStart             = 1365336417, // "Qaaa", Private Use Start
    PrivateUseEnd               = 1365336696, // "Qabx", Private Use End

    // R
    Ranjana                     = 1382116970, // "Ranj"
    Rejang                      = 1382706791, // "Rjng"
    HanifiRohingya              = 1383032935, // "Rohg"
    Rongorongo                  = 1383035503, // "Roro"
    Runic                       = 1383427698, // "Runr"

    // S
    Samaritan                   = 1398893938, // "Samr"
    Sarati                      = 1398895201, // "Sara"
    OldSouthArabian             = 1398895202, // "Sarb"
    Saurashtra                  = 1398895986, // "Saur"
    Seal                        = 1399153004, // "Seal"
    SignWriting                 = 1399287415, // "Sgnw"
    Shavian                     = 1399349623, // "Shaw"
    Sharada                     = 1399353956, // "Shrd"
    Shuishu                     = 1399354729, // "Shui"
    Siddham                     = 1399415908, // "Sidd"
    Sidetic                     = 1399415924, // "Sidt"
    Khudawadi                   = 1399418468, // "Sind"
    Sinhala                     = 1399418472, // "Sinh"
    Sogdian                     = 1399809892, // "Sogd"
    OldSogdian                  = 1399809903, // "Sogo"
    SoraSompeng                 = 1399812705, // "Sora"
    Soyombo                     = 1399814511, // "Soyo"
    Sundanese                   = 1400204900, // "Sund"
    Sunuwar                     = 1400204917, // "Sunu"
    SylotiNagri                 = 1400466543, // "Sylo"
    Syriac                      = 1400468067, // "Syrc"
    SyriacEstrangelo            = 1400468069, // "Syre"
    SyriacWestern               = 1400468074, // "Syrj"
    SyriacEastern               = 1400468078, // "Syrn"

    // T
    Tagbanwa                    = 1415669602, // "Tagb"
    Takri                       = 1415670642, // "Takr"
    TaiLe                       = 1415670885, // "Tale"
    NewTaiLue                   = 1415670901, // "Talu"
    Tamil                       = 1415671148, // "Taml"
    Tangut                      = 1415671399, // "Tang"
    TaiViet                     = 1415673460, // "Tavt"
    TaiYo                       = 1415674223, // "Tayo"
    Telugu                      = 1415933045, // "Telu"
    Tengwar                     = 1415933543, // "Teng"
    Tifinagh                    = 1415999079, // "Tfng"
    Tagalog                     = 1416064103, // "Tglg"
    Thaana                      = 1416126817, // "Thaa"
    Thai                        = 1416126825, // "Thai"
    Tibetan                     = 1416192628, // "Tibt"
    Tirhuta                     = 1416196712, // "Tirh"
    Tangsa                      = 1416524641, // "Tnsa"
    Todhri                      = 1416586354, // "Todr"
    TolongSiki                  = 1416588403, // "Tols"
    Toto                        = 1416590447, // "Toto"
    TuluTigalari                = 1416983655, // "Tutg"

    // U
    Ugaritic                    = 1432838514, // "Ugar"

    // V
    Vai                         = 1449224553, // "Vaii"
    VisibleSpeech               = 1449751408, // "Visp"
    Vithkuqi                    = 1449751656, // "Vith"

    // W
    WarangCiti                  = 1466004065, // "Wara"
    Wancho                      = 1466132591, // "Wcho"
    Woleai                      = 1466920037, // "Wole"

    // X
    OldPersian                  = 1483761007, // "Xpeo"
    Cuneiform                   = 1483961720, // "Xsux"

    // Y
    Yezidi                      = 1499822697, // "Yezi"
    Yi                          = 1500080489, // "Yiii"

    // Z
    ZanabazarSquare             = 1516334690, // "Zanb"
    Inherited                   = 1516858984, // "Zinh"
    MathematicalNotation        = 1517122664, // "Zmth"
    Emoji                       = 1517517157, // "Zsye"
    Symbols                     = 1517517165, // "Zsym"
    Unwritten                   = 1517844600, // "Zxxx"
    Common                      = 1517910393, // "Zyyy"
    Unknown                     = 1517976186  // "Zzzz"
}
