namespace Jalnovo.Domain.Common;

/// <summary>Everything except users/terminals/printers/price lists is scoped to IsTraining (§40).</summary>
public interface ITrainingData { bool IsTraining { get; set; } }
