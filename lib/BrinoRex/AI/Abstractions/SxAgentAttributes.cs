/*
 * Declares a ten-level risk scale for agent tool calls and five attributes that describe page
 * classes, their routes, state members and action methods to agents. Each attribute takes one
 * required text in its constructor and offers any other details as optional settable properties.
 */
namespace BrinoRex.AI.Abstractions
{
    /// <summary>How risky an agent tool call is.</summary>
    public enum BrinoRexToolRiskLevel
    {
        /// <summary>
        /// Values number 0 to 9 in the order written.
        /// </summary>
        None, Low, Normal, Medium, Sensitive, Write, Mutating, High, Destructive, Critical
    }
}

namespace BrinoRex.AI.Abstractions.Capabilities
{
    using BrinoRex.AI.Abstractions;

    // Metadata only: these attributes describe page objects, states and actions to agents; nothing
    // in this program reads them.

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SxAgentObjectAttribute(string title) : Attribute
    {
        public string Title { get; } = title;
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// AllowMultiple lets one class carry several routes, each with its own display name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SxAgentRouteAttribute(string route) : Attribute
    {
        public string Route { get; } = route;
        public string? DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SxAgentStateAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
        public string? Name { get; set; }
        public string? Domain { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SxAgentActionAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
        public string? Name { get; set; }
        public string? Domain { get; set; }
        public bool ReadOnly { get; set; }
        public bool RequiresPermission { get; set; }
        /// <summary>
        /// Left unset, this is None, the enum's first and default value.
        /// </summary>
        public BrinoRexToolRiskLevel Risk { get; set; }
    }

    /// <summary>
    /// Can mark any target, and a reason is always required.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class SxAgentIgnoreAttribute(string reason) : Attribute
    {
        public string Reason { get; } = reason;
    }
}
