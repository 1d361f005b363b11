/*
 * Lists three capture phases: Idle, Recording and Processing.
 */
namespace Consierge;

public enum CapturePhase { Idle, Recording, Processing }
