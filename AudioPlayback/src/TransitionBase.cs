/*
 * Base for transitions that render through a DrawingEffect: each instance loads the same fxo into
 * drawEffect and auxEffect, and Dispose releases both. Subclasses implement apply using the Draw
 * helpers, which cycle a CycleTarget and then render its reference texture into its target texture
 * over a full-size rectangle vertex from VertexCache.
 */
using System;

abstract class TransitionBase : AudioPlayback.ITransition, IDisposable
{
    protected readonly AudioPlayback.DrawingEffect drawEffect;
    protected readonly AudioPlayback.DrawingEffect auxEffect;

    protected TransitionBase(string fxo)
    {
        this.drawEffect = new AudioPlayback.DrawingEffect(fxo);
        this.auxEffect = new AudioPlayback.DrawingEffect(fxo);
    }

    public abstract void apply(AudioPlayback.CycleTarget target, AudioPlayback.CycleTarget input, AudioPlayback.ITransition.Parameter param);

    protected static void Draw(AudioPlayback.DrawingEffect effect, AudioPlayback.CycleTarget target, AudioPlayback.Vertex vertex, AudioPlayback.TextureFiltering filtering)
    {
        // Cycle runs before either texture is fetched, so the pair drawn reflects the target's
        // state after cycling.
        target.Cycle();
        AudioPlayback.DrawArg arg = new AudioPlayback.DrawArg();
        arg.RenderingTarget = target.GetTargetTexture();
        arg.Texture0 = target.GetRefTexture();
        arg.Vertex = vertex;
        arg.Effect = effect;
        arg.TextureFilter = filtering;
        AudioPlayback.Drawing.Draw(arg);

    }

    protected static void Draw(AudioPlayback.DrawingEffect effect, AudioPlayback.CycleTarget target, bool point)
    {
        // point true gives filtering value 0 and false gives 1, the same mapping used in the
        // overload below.
        AudioPlayback.TextureFiltering filtering = (AudioPlayback.TextureFiltering)
            (point == false ? 1 : 0);
        Draw(effect, target, VertexCache.GetRectVertex(
            target.ActualWidth, target.ActualHeight), filtering);
    }

    protected void Draw(AudioPlayback.CycleTarget target, bool point)
    {
        AudioPlayback.DrawingEffect effect = drawEffect;
        AudioPlayback.TextureFiltering filtering = (AudioPlayback.TextureFiltering)
            (point == false ? 1 : 0);
        Draw(effect, target, VertexCache.GetRectVertex(
            target.ActualWidth, target.ActualHeight), filtering);
    }

    protected void ApplyTransform(AudioPlayback.TargetTexture target, AudioPlayback.Texture input, AudioPlayback.ITransition.Parameter param)
    {
        AudioPlayback.TransitionHelper.applyTransform(target, input, param);
    }

    /// <summary>
    /// Returns the shared vertex kept by VertexCache, which hands the same instance to later calls.
    /// </summary>
    protected static AudioPlayback.Vertex GetVertex(AudioPlayback.CycleTarget target)
    {
        return VertexCache.GetRectVertex(target.ActualWidth, target.ActualHeight);
    }

    public void DoNothing()
    {
    }

    /// <summary>
    /// Disposes auxEffect then drawEffect, only when disposing is true.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if (disposing)
        {
            this.auxEffect.Dispose();
            this.drawEffect.Dispose();
        }
    }

    public void Dispose()
    {
        this.Dispose2(true);
        System.GC.SuppressFinalize(this);
    }
}
