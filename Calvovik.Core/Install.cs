/*
 * Declares plugin install error kinds and an interface that exposes localized error text.
 */
namespace Calvovik.Core;

public enum PluginInstallError { HashMismatch, GameRunning, NeedsAdmin }

public interface ILocalizedError { Text Text { get; } }
