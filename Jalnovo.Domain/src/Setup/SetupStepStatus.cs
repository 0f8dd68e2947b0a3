/*
 * States a setup step can be in: done, skipped, or in progress.
 */
namespace Jalnovo.Domain.Setup;

public enum SetupStepStatus { Done, Skipped, InProgress }
