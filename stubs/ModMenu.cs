/*
 * Stand-in for the ModMenu mod's menu tags: a subgroup name and path that the in-game menu would
 * file a setting under. Here they are only kept.
 */
namespace Silksong.ModMenu.Elements
{
    public sealed class LocalizedText
    {
        private readonly string _text;

        private LocalizedText(string text) => _text = text;

        public static implicit operator LocalizedText(string text) => new(text);

        public override string ToString() => _text;
    }
}

namespace Silksong.ModMenu.Plugin
{
    using Silksong.ModMenu.Elements;

    public sealed class ConfigEntrySubgroup
    {
        public ConfigEntrySubgroup(LocalizedText name, LocalizedText[] path)
        {
            Name = name;
            Path = path;
        }

        public LocalizedText Name { get; }
        public LocalizedText[] Path { get; }
    }
}
