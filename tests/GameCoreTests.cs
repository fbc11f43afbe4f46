/*
 * Table-driven tests of the pure rule classes: account and character field validation, height and
 * weight bands, morale and fitness levels with their labels, attribute mods, and the overall
 * rating. No state is shared, and each case calls one static method and compares its result. Most
 * rows come in pairs that sit just inside and just outside a limit, so a limit that moves by one
 * flips exactly one row.
 */
using Game.Contracts;
using Game.Core;
using Xunit;

namespace Tests
{
    public class GameCoreTests
    {
        /// <summary>
        /// "a_234567890123456789" has 20 characters and passes, while the 21-character row fails. A
        /// hyphen and null are both rejected.
        /// </summary>
        [Theory]
        [InlineData("abc", true)]
        [InlineData("ab", false)]
        [InlineData("a_2345678901234567890", false)]
        [InlineData("a_234567890123456789", true)]
        [InlineData("bad-name", false)]
        [InlineData(null, false)]
        public void UsernameIsThreeToTwentyWordCharacters(string value, bool valid)
        {
            Assert.Equal(valid, AccountRules.IsValidUsername(value));
        }

        [Theory]
        [InlineData("a@b.co", true)]
        [InlineData("a@b.c", false)]
        [InlineData("a b@c.com", false)]
        [InlineData("ab.com", false)]
        public void EmailNeedsUserDomainAndTld(string value, bool valid)
        {
            Assert.Equal(valid, AccountRules.IsValidEmail(value));
        }

        [Fact]
        public void EmailOver254CharactersIsRejected()
        {
            // 246 letters plus the 8 characters of "@b.co.uk" make 254, which passes. One more
            // letter makes 255, which fails.
            Assert.True(AccountRules.IsValidEmail(new string('a', 246) + "@b.co.uk"));
            Assert.False(AccountRules.IsValidEmail(new string('a', 247) + "@b.co.uk"));
        }

        [Theory]
        [InlineData(7, false)]
        [InlineData(8, true)]
        [InlineData(128, true)]
        [InlineData(129, false)]
        public void PasswordIsEightTo128Characters(int length, bool valid)
        {
            // Only the length is tested. A password made only of spaces passes whenever it has 8
            // to 128 characters.
            Assert.Equal(valid, AccountRules.IsValidPassword(new string(' ', length)));
        }

        /// <summary>
        /// The padded row passes, so surrounding spaces are trimmed and an apostrophe or hyphen may
        /// sit inside the name. A leading digit fails. 24 letters pass and 25 fail.
        /// </summary>
        [Theory]
        [InlineData("Jo", true)]
        [InlineData("J", false)]
        [InlineData("  O'Neil-Smith  ", true)]
        [InlineData("1Jo", false)]
        [InlineData("Abcdefghijklmnopqrstuvwx", true)]
        [InlineData("Abcdefghijklmnopqrstuvwxy", false)]
        public void NameIsTwoTo24LettersAfterTrim(string value, bool valid)
        {
            Assert.Equal(valid, CharacterRules.IsValidName(value));
        }

        /// <summary>
        /// A digit may start a nickname but an underscore may not. 16 characters pass and 17 fail.
        /// </summary>
        [Theory]
        [InlineData("9x", true)]
        [InlineData("_x", false)]
        [InlineData("x_y", true)]
        [InlineData("Abcdefghijklmnop", true)]
        [InlineData("Abcdefghijklmnopq", false)]
        public void NicknameIsTwoTo16Characters(string value, bool valid)
        {
            Assert.Equal(valid, CharacterRules.IsValidNickname(value));
        }

        [Fact]
        public void GenderFootAndPositionAreExactIds()
        {
            // Ids match exactly and are case-sensitive ("Male", "Right" and "st" fail). A null
            // position is rejected.
            Assert.True(CharacterRules.IsValidGender("female"));
            Assert.False(CharacterRules.IsValidGender("Male"));
            Assert.True(CharacterRules.IsValidFoot("both"));
            Assert.False(CharacterRules.IsValidFoot("Right"));
            Assert.True(CharacterRules.IsValidPosition("LI-M"));
            Assert.False(CharacterRules.IsValidPosition("st"));
            Assert.False(CharacterRules.IsValidPosition(null));
        }

        [Theory]
        [InlineData(18, 150, 50, true)]
        [InlineData(40, 210, 120, true)]
        [InlineData(17, 150, 50, false)]
        [InlineData(41, 150, 50, false)]
        [InlineData(18, 149, 50, false)]
        [InlineData(18, 211, 50, false)]
        [InlineData(18, 150, 49, false)]
        [InlineData(18, 150, 121, false)]
        public void AgeHeightAndWeightBounds(int age, int height, int weight, bool valid)
        {
            // Every failing row breaks just one bound, so each bound is checked on its own: age 18
            // to 40, height 150 to 210, weight 50 to 120.
            Assert.Equal(valid, CharacterRules.IsValidAge(age) && CharacterRules.IsValidHeight(height)
                                && CharacterRules.IsValidWeight(weight));
        }

        /// <summary>
        /// The all-valid row holds the largest indices: skin 11, eyes 9, style 4, colour 11. One
        /// more on any of them, or a negative value, fails.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 0, true)]
        [InlineData(11, 9, 4, 11, true)]
        [InlineData(12, 0, 0, 0, false)]
        [InlineData(0, 10, 0, 0, false)]
        [InlineData(0, 0, 5, 0, false)]
        [InlineData(0, 0, 0, 12, false)]
        [InlineData(-1, 0, 0, 0, false)]
        public void AppearanceIndicesStayBelowTheirCounts(int skin, int eyes, int style, int color, bool valid)
        {
            Assert.Equal(valid, CharacterRules.IsValidAppearance(skin, eyes, style, color));
        }

        /// <summary>
        /// The rows put Short below 170, Normal from 170 to 184 and Tall from 185 up.
        /// </summary>
        [Theory]
        [InlineData(169, "Short")]
        [InlineData(170, "Normal")]
        [InlineData(184, "Normal")]
        [InlineData(185, "Tall")]
        public void HeightTypeBandEdgesGoUp(int height, string type)
        {
            Assert.Equal(type, CharacterRules.HeightType(height));
        }

        // At 200 cm the BMI is the weight over 4, so the band edges fall on whole kilograms.
        [Theory]
        [InlineData(79, "Slim")]
        [InlineData(80, "Average")]
        [InlineData(93, "Average")]
        [InlineData(94, "Athletic")]
        [InlineData(105, "Athletic")]
        [InlineData(106, "Stocky")]
        public void WeightTypeBandEdgesGoUp(int weight, string type)
        {
            // Traced: 79/4 = 19.75 is Slim and 80/4 = 20 is Average. 93/4 = 23.25 is Average and
            // 94/4 = 23.5 is Athletic. 105/4 = 26.25 is Athletic and 106/4 = 26.5 is Stocky.
            Assert.Equal(type, CharacterRules.WeightType(200, weight));
        }

        /// <summary>
        /// Each edge tested on both sides (85, 60 and 20) belongs to the higher level. The neutral
        /// row at 40 and the low row at 20 are not paired with a value just outside.
        /// </summary>
        [Theory]
        [InlineData(85f, "on_fire")]
        [InlineData(84.9f, "high")]
        [InlineData(60f, "high")]
        [InlineData(59.9f, "neutral")]
        [InlineData(40f, "neutral")]
        [InlineData(20f, "low")]
        [InlineData(19.9f, "broken")]
        public void MoraleLevelFromPoints(float points, string level)
        {
            Assert.Equal(level, PlayerCondition.MoraleFromPoints(points));
        }

        /// <summary>
        /// Each edge tested on both sides (90, 70 and 30) belongs to the higher level. The rows at
        /// 50 and 30 only show that managing reaches down to 50 and at_risk down to 30.
        /// </summary>
        [Theory]
        [InlineData(90f, "fully_fit")]
        [InlineData(89.9f, "match_ready")]
        [InlineData(70f, "match_ready")]
        [InlineData(69.9f, "managing")]
        [InlineData(50f, "managing")]
        [InlineData(30f, "at_risk")]
        [InlineData(29.9f, "compromised")]
        public void FitnessLevelFromPoints(float points, string level)
        {
            Assert.Equal(level, PlayerCondition.FitnessFromPoints(points));
        }

        [Fact]
        public void StartingPointsGiveTheStartingLevels()
        {
            // The named starting levels must match the levels their starting points map to.
            Assert.Equal(PlayerCondition.StartMorale, PlayerCondition.MoraleFromPoints(PlayerCondition.StartMoralePoints));
            Assert.Equal(PlayerCondition.StartFitness, PlayerCondition.FitnessFromPoints(PlayerCondition.StartFitnessPoints));
        }

        [Fact]
        public void LevelsHaveLabelsAndUnknownIdsPassThrough()
        {
            Assert.Equal("On Fire", PlayerCondition.MoraleLabel("on_fire"));
            Assert.Equal("Match Ready", PlayerCondition.FitnessLabel("match_ready"));
            Assert.True(PlayerCondition.IsMorale("broken"));
            Assert.False(PlayerCondition.IsMorale("fully_fit"));
            Assert.True(PlayerCondition.IsFitness("compromised"));
            Assert.False(PlayerCondition.IsFitness("High"));
            // Unknown ids come back unchanged and null gives null. The morale and fitness id sets
            // are separate, and their ids are case-sensitive.
            Assert.Equal("elated", PlayerCondition.MoraleLabel("elated"));
            Assert.Equal("tired", PlayerCondition.FitnessLabel("tired"));
            Assert.Null(PlayerCondition.MoraleLabel(null));
        }

        /// <summary>
        /// Builds a trait whose mods keep the order given.
        /// </summary>
        private static TraitDto Trait(params (string Key, int Value)[] mods)
        {
            var t = new TraitDto { attributeMods = new AttributeModDto[mods.Length] };
            for (int i = 0; i < mods.Length; i++) t.attributeMods[i] = new AttributeModDto { key = mods[i].Key, value = mods[i].Value };
            return t;
        }

        [Fact]
        public void ApplyModsAddsByKeyCapsAtMaxAndSkipsNullAndUnknown()
        {
            int[] start = { 50, 60, 70 };
            int[] max = { 80, 62, 90 };
            string[] keys = { "pace", "strength", "passing" };
            // Traced: pace goes 50 + 5 - 2 = 53, under its max of 80. Strength goes 60 + 5 = 65,
            // capped to 62. Passing has no mods and stays 70. The null trait is skipped, and
            // "heading" is not in keys, so it is ignored.
            int[] got = BodyRules.ApplyMods(start, max, keys, new[]
            {
                Trait(("pace", 5), ("strength", 5)),
                null,
                Trait(("pace", -2), ("heading", 9)),
            });
            Assert.Equal(new[] { 53, 62, 70 }, got);
            // The input array is left unchanged, so ApplyMods returns a new array.
            Assert.Equal(new[] { 50, 60, 70 }, start);
        }

        [Fact]
        public void OverallForRunsFromStartToMaxOverallBySum()
        {
            // The stat sums run from 100 at the start to 180 at the max, which maps to an overall
            // of 50 to 90. {80, 60} sums to 140, halfway, giving 70. {36, 60} sums to 96, 4/80
            // below the start, giving 50 - 2 = 48, so results below the start are not clamped.
            var pos = new PositionDto { startStats = new[] { 40, 60 }, maxStats = new[] { 80, 100 }, startOverall = 50, maxOverall = 90 };
            Assert.Equal(50, BodyRules.OverallFor(pos, new double[] { 40, 60 }));
            Assert.Equal(90, BodyRules.OverallFor(pos, new double[] { 80, 100 }));
            Assert.Equal(70, BodyRules.OverallFor(pos, new double[] { 80, 60 }));
            Assert.Equal(48, BodyRules.OverallFor(pos, new double[] { 36, 60 }));
        }
    }
}
