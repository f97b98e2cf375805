//  Stand-in for the game's TaleWorlds.Library, .Core, .Localization, .ObjectSystem and .MountAndBlade:
//  only the members that the mod calls, plus what the host (example, tests) needs to drive them.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public static class Debug
    {
        public enum DebugColor { Red, White }
        /// <summary>
        /// Every argument but the message is ignored and the text goes to the console, whereas the
        /// game's Debug.Print sends it to its debug log.
        /// </summary>
        public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White, ulong debugFilter = 17592186044416UL) => Console.WriteLine(message);
    }

    public struct Color
    {
        public float Red, Green, Blue;
        public Color(float red, float green, float blue) { Red = red; Green = green; Blue = blue; }
    }

    public static class Colors
    {
        public static readonly Color Red = new Color(1, 0, 0), Green = new Color(0, 1, 0), Blue = new Color(0, 0, 1), Black = new Color(0, 0, 0), White = new Color(1, 1, 1),
            Cyan = new Color(0, 1, 1), Magenta = new Color(1, 0, 1), Yellow = new Color(1, 1, 0), Gray = new Color(0.5f, 0.5f, 0.5f);
    }

    public class InformationMessage
    {
        public string Information;
        public Color Color;
        public InformationMessage(string information, Color color) { Information = information; Color = color; }
    }

    public class InquiryData
    {
        public string TitleText, Text, AffirmativeText, NegativeText, SoundEventPath;
        public bool IsAffirmativeOptionShown, IsNegativeOptionShown;
        public Action AffirmativeAction, NegativeAction;
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath = "")
        {
            TitleText = titleText; Text = text; IsAffirmativeOptionShown = isAffirmativeOptionShown; IsNegativeOptionShown = isNegativeOptionShown;
            AffirmativeText = affirmativeText; NegativeText = negativeText; AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; SoundEventPath = soundEventPath;
        }
    }

    public static class InformationManager
    {
        //  the inquiry that waits for the player's answer (host side)
        public static InquiryData OpenInquiry { get; private set; }

        /// <summary>
        /// The color is dropped and the text goes to the console, unlike the game, which shows it
        /// in its on-screen message log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);

        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false)
        {
            OpenInquiry = data;
            Console.WriteLine($"[{data.TitleText}] {data.Text}\n  yes: {data.AffirmativeText}\n  no: {data.NegativeText}");
        }

        //  host side: the player answers the open inquiry
        public static void AnswerInquiry(bool affirmative)
        {
            InquiryData data = OpenInquiry;
            OpenInquiry = null;
            (affirmative ? data?.AffirmativeAction : data?.NegativeAction)?.Invoke();
        }
    }

    public static class BasePath
    {
        public static string Name => AppContext.BaseDirectory;
    }

    public static class MathF
    {
        public static float Clamp(float value, float minValue, float maxValue) => value < minValue ? minValue : value > maxValue ? maxValue : value;
    }

    public static class CommandLineFunctionality
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class CommandLineArgumentFunction : Attribute
        {
            public string Name, ParentName;
            public CommandLineArgumentFunction(string name, string parentName) { Name = name; ParentName = parentName; }
        }
    }
}

namespace TaleWorlds.Core
{
    public class GameType { }

    public class Game
    {
        public static Game Current { get; private set; }
        public GameType GameType { get; }
        public Game(GameType gameType) { GameType = gameType; Current = this; }
    }

    public static class MBRandom
    {
        static readonly Random _random = new Random();
        public static int RandomInt(int minValue, int maxValue) => _random.Next(minValue, maxValue);
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        readonly string _value;
        public TextObject(string value = "") { _value = value; }
        public override string ToString() => _value;
    }
}

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        public virtual void OnCampaignStart(Game game, object starterObject) { }
        public virtual void OnGameLoaded(Game game, object initializerObject) { }
    }
}
