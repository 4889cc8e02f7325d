/*
 * Holds one enum member's name, optional description, raw value as a long and style flags; the
 * constructor defaults the description and flags when they are left out.
 */
namespace RalnoNia
{
    public struct EnumMemberInfo
    {
        public string Name;
        public string? Description;
        public long RawValue;
        public EnumMemberStyleFlags StyleFlags;

        public EnumMemberInfo(string name, long rawValue, string? description = null, EnumMemberStyleFlags styleFlags = EnumMemberStyleFlags.None)
        {
            Name = name;
            Description = description;
            RawValue = rawValue;
            StyleFlags = styleFlags;
        }
    }
}
