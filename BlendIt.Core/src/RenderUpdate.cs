/*
 * Carries render progress as completed and total counts plus a message.
 */
namespace BlendIt.Core;
public sealed record RenderUpdate(int Completed,int Total,string Message);
