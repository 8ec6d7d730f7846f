/*
 * Declares a component type whose only member is a public parameterless constructor.
 */
using Lib.Core.Components;

public class DownloadObb : TaldevexBehaviour {

	public DownloadObb() { }
}
