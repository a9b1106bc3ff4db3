using System.Text.Json.Serialization;

namespace lorneZa.Models.Deployment.Variables
{
    public class ProjectVariables
    {
        public List<VariableModel> Variables { get; set; } = null!;
    }

    public class VariableModel
    {
        public string Id { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string? Description { get; set; }
        public string Type { get; set; } = null!;
        /// <summary>
        /// Left null unless the source supplies it.
        /// </summary>
        public List<VariableValueModel> Values { get; set; } = null!;
    }

    /// <summary>
    /// Both Scope and its Environment list may be null, so readers must check each level.
    /// </summary>
    public class VariableScope
    {
        public List<int>? Environment { get; set; }
    }

    public class VariableValueModel
    {
        public string Id { get; set; } = null!;
        public string Value { get; set; } = null!;
        public bool IsSensitive { get; set; }
        public VariableScope? Scope { get; set; }
    }
}
