/*
 * Lookup tables that turn stored numbers into display names, plus ShortFlags for list text.
 * FlagBits, FlagCodes and FlagNames are parallel by bit number 0–31. AuxFlagBits and AuxFlagNames
 * are parallel by aux bit 0–5. An entry in one array belongs with the entry at the same index in
 * its partner.
 */
using System.Collections.Generic;

namespace JsdEditor
{
    /// <summary>Справочник: материалы, ориентации стен, флаги структур и aux-флаги.</summary>
    internal static class JsdInfo
    {
        /// <summary>Material ids 0–24, stored in JsdStructure.Armour.</summary>
        public static readonly string[] Materials =
        {
            "Нет", "Деревянная стена", "Фанерная стена", "Живое дерево", "Лёгкая растительность",
            "Мебель", "Фарфор", "Кактус", "Не используется", "Не используется",
            "Не используется", "Камень", "Бетон 1", "Бетон 2", "Скала",
            "Резина", "Песок", "Ткань", "Мешки с песком", "Металлическая стена",
            "Толстый металл", "Тяжёлый металл", "Неразрушимый камень", "Неразрушимый металл", "Толстый металл с сетчатыми окнами"
        };

        public static readonly string[] Orientations =
        {
            "Нет", "Внутри, сверху слева", "Внутри, сверху справа", "Снаружи, сверху слева", "Снаружи, сверху справа"
        };

        /// <summary>
        /// Built once by Bits. Entry i is 1 &lt;&lt; i, so FlagBits[4] is 0x10, the MOBILE bit.
        /// </summary>
        public static readonly uint[] FlagBits = Bits();

        public static readonly string[] FlagCodes =
        {
            "BASE_TILE", "OPEN", "OPENABLE", "HIDDEN", "MOBILE", "PASSABLE", "EXPLOSIVE", "TRANSPARENT",
            "GENERIC", "TREE", "FENCE", "WIREFENCE", "HASITEMONTOP", "SPECIAL", "LIGHTSOURCE", "VEHICLE",
            "WALL", "WALLNWINDOW", "SLIDINGDOOR", "DOOR", "MULTI", "CAVEWALL", "DDOOR_LEFT", "DDOOR_RIGHT",
            "NORMAL_ROOF", "SLANTED_ROOF", "TALL_ROOF", "SWITCH", "ON_LEFT_WALL", "ON_RIGHT_WALL", "CORPSE", "PERSON"
        };

        public static readonly string[] FlagNames =
        {
            "Базовый тайл", "Открыта", "Открывается", "Скрытая", "Подвижная", "Проходимая", "Взрывоопасная", "Прозрачная",
            "Общая", "Дерево", "Забор", "Сетчатый забор", "Предмет сверху", "Особая", "Источник света", "Транспорт",
            "Стена", "Стена с окном", "Раздвижная дверь", "Дверь", "Мультитайловая", "Стена пещеры", "Двойная дверь, лев.", "Двойная дверь, прав.",
            "Обычная крыша", "Скатная крыша", "Высокая крыша", "Переключатель", "На левой стене", "На правой стене", "Труп", "Персонаж"
        };

        /// <summary>
        /// One bit per entry, in the same order as AuxFlagNames.
        /// </summary>
        public static readonly byte[] AuxFlagBits = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20 };

        public static readonly string[] AuxFlagNames =
        {
            "Полный тайл", "Анимированный", "Динамический", "Интерактивный", "Без учёта высоты", "Z по земле"
        };

        static uint[] Bits()
        {
            uint[] bits = new uint[32];
            // 1U keeps the shift unsigned, so bit 31 gives 0x80000000 rather than a negative int.
            for (int i = 0; i < 32; i++) bits[i] = 1U << i;
            return bits;
        }

        /// <summary>The codes of the set flags for the structure list, or a dash when none is set.</summary>
        public static string ShortFlags(uint flags)
        {
            var set = new List<string>();
            // For example, 0x8090 has bits 4, 7 and 15 set, giving "MOBILE TRANSPARENT VEHICLE"; 0
            // gives the dash.
            for (int i = 0; i < 32; i++) if ((flags & FlagBits[i]) != 0) set.Add(FlagCodes[i]);
            return set.Count == 0 ? "—" : string.Join(" ", set);
        }
    }
}
