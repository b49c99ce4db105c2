/*
 * Registers, with R2API's LanguageAPI, the display text for the character's name, skin, ending
 * lines, passive and four skills. Each string is keyed by a token. Install must run before any
 * screen shows these tokens.
 */
using R2API;

namespace Solvavan.Smolder;

internal static class SmolderLanguage
{
    internal static void Install()
    {
        // Registers display strings under SOLVAVAN_SMOLDER_* tokens that the body, skin and skill
        // definitions refer to.
        LanguageAPI.Add("SOLVAVAN_SMOLDER_NAME", "Smolder");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SKIN_HEAVENSCALE", "Heavenscale Smolder");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SUBTITLE", "The Fiery Fledgling");
        // The 100, 400 and 900 thresholds and the other figures in these strings are fixed text
        // and are not read from balance values, so a change to the numbers in code needs matching
        // edits here.
        LanguageAPI.Add("SOLVAVAN_SMOLDER_DESC",
            "Smolder evolves his fire breath by gaining <style=cIsUtility>Dragon Practice</style> stacks." +
            "\n\nQ, Achooo! and flight: +1 per kill and +1 per direct hit on elites/bosses. Items and ultimate excluded." +
            "\n\n<style=cIsDamage>100 stacks:</style> Q gains an area explosion." +
            "\n<style=cIsDamage>400 stacks:</style> Q splits into bolts." +
            "\n<style=cIsDamage>900 stacks:</style> Q burns and executes." +
            "\n\nFly to reposition, slow groups with Achooo! and call for Mom.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_OUTRO", "...and so he left, eager to tell Mom of his adventures.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_FAIL", "...and this time, Mom arrived too late.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_PASSIVE", "Dragon Practice");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_PASSIVE_DESC",
            "Q/W/E: +1 per kill, +1 per elite/boss hit. Items and R excluded. Q: " +
            "<style=cIsUtility>100 / 400 / 900</style>. Hold Jump while falling to glide.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_PRIMARY", "Super Scorcher Breath");
        // Tags such as <style=cIsDamage> are rich-text styles that the game's text renderer
        // colors, and \n starts a new line.
        LanguageAPI.Add("SOLVAVAN_SMOLDER_PRIMARY_DESC",
            "Targeted fire: <style=cIsDamage>200% (+0.4%/stack)</style>. Range 55 m. Evolves at 100/400/900. " +
            "<style=cIsUtility>Cooldown: 2s, reduced by attack speed</style>; small damage bonus.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SECONDARY", "Achooo!");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SECONDARY_DESC",
            "Fireball: <style=cIsDamage>160% + 80% explosion</style> (+0.2%/stack each). Radius: 4.5 m. Slows by 50% for 1.5s. Cooldown: 7s.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_UTILITY", "Flap, Flap, Flap");
        // The shot count reads as 5 plus 0.75 per 200 stacks, rounded down: at 400 stacks that is
        // 5 + 1.5 = 6.5, shown as 6 shots.
        LanguageAPI.Add("SOLVAVAN_SMOLDER_UTILITY_DESC",
            "Fly <style=cIsUtility>3s at +75% speed</style>. 5 + 0.75 shots/200 stacks, rounded down. " +
            "35% per shot; small attack speed damage bonus. Cast other skills while flying. Cooldown: 12s.");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SPECIAL", "MMOOOMMMM!");
        LanguageAPI.Add("SOLVAVAN_SMOLDER_SPECIAL_DESC",
            "Mom breathes fire: <style=cIsDamage>900% damage, 1350% in the center</style>. " +
            "Slows in the center and heals you for <style=cIsHealing>20% max health</style> as it passes over you. Cooldown: 40s.");
    }
}
