/*
 * Static helpers for ink strokes that carry a Guid: comparing strokes and collections by that
 * Guid, animating strokes with random or rate-driven "shake" effects, building partial stroke sets
 * for draw and erase animations, applying add/remove changes matched by Guid, moving or rescaling
 * strokes and collections, building layered outline styles, and converting stroke collections to
 * and from Base64 text. The class keeps no state; every method works only on its arguments.
 * Methods named ShiftStroke, ChangeStrokeSize, RemakeStrokeCollection and ShakeProcCore change the
 * strokes they are given in place, while the Create* methods clone first and return new objects.
 * Derived strokes copy the Guid of their source stroke, which is what lets
 * ApplyChangeToCollection, CoordinateMultipleStrokeCollection and PrepareStrokeCollection treat
 * them as the same stroke.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Ink;
using Microsoft.Win32;
using System.Diagnostics.Tracing;

namespace AudioPlayback
{
    /// <summary>
    /// ユーティリティ系関数置き場
    /// </summary>
    public class StrokeUtil
    {
        /// <summary>
        /// 二つのインスタンスのGUIDを比較する
        /// </summary>
        /// <param name="objA"></param>
        /// <param name="objB"></param>
        /// <returns></returns>
        public static bool PrepareStroke(GUIDStroke objA, GUIDStroke objB)
        {
            // Identity here is the Guid alone: points, colour and size are ignored, so a shifted
            // or recoloured clone still compares equal to its source. Both arguments must be
            // non-null.
            return objA.Guid == objB.Guid;
        }
        /// <summary>
        /// StrokeCollectionインスタンスの内容を比較する
        /// </summary>
        /// <param name="objA"></param>
        /// <param name="objB"></param>
        /// <returns></returns>
        public static bool PrepareStrokeCollection(GUIDStrokeCollection objA, GUIDStrokeCollection objB)
        {
            // A null on either side gives false, even when both are null.
            if (objA != null && objB != null)
            {
                // Different lengths cannot match, so the per-item loop is skipped.
                if (objA.Count != objB.Count)
                {
                    return false;
                }

                // The comparison is positional: [A,B] against [B,A] returns false even though both
                // hold the same Guids.
                for (int i = 0; i < objA.Count; i++)
                {
                    GUIDStroke strokeA = objA[i];
                    GUIDStroke strokeB = objB[i];

                    if (strokeA.Guid != strokeB.Guid)
                    {
                        return false;
                    }
                }
                // Reached only when every position held the same Guid, including the case where
                // both collections are empty.
                return true;
            }
            return false;
        }

        /// <summary>
        /// 指定されたストローク集に、指定されたシェイク処理をかける
        /// </summary>
        /// <param name="target">対象とするストローク集</param>
        /// <param name="normalized_rate"></param>
        /// <param name="motion_mode"></param>
        /// <param name="movement_mode"></param>
        /// <param name="color_mode"></param>
        /// <param name="blink_mode"></param>
        /// <param name="source_w"></param>
        /// <param name="source_h"></param>
        /// <returns></returns>
        public static bool ShakeProcCore(GUIDStrokeCollection target, double normalized_rate, StrokeMotionShakeMode motion_mode, StrokeMovementShakeMode movement_mode, StrokeColorShakeMode color_mode, StrokeBlinkShakeMode blink_mode, double source_w, double source_h)
        {
            Random rand;
            Random r1;
            int i;
            int count;
            int offset_rgb;
            int target_rgb;
            List<Color> spectrum;
            double diff_x;
            double diff_y;

            // Returns false without touching anything when there are no strokes or when all four
            // modes are None; in every other case the strokes are changed in place and the method
            // returns true.
            if (target.Count == 0 || ((motion_mode == StrokeMotionShakeMode.None) && (movement_mode == StrokeMovementShakeMode.None) && (color_mode == StrokeColorShakeMode.None) && (blink_mode == StrokeBlinkShakeMode.None)))
            {
                return false;
            }

            // rand supplies the RGB values for both RandomRGB modes; rnd supplies the Elastic,
            // ElasticEach and Quake factors; r1 supplies the Wriggle pressure factors.
            rand = new Random();

            // The spectrum list is the lookup table for the Linear*Spectrum colour modes; a
            // stroke's colour becomes one of its entries.
            spectrum = ColorUtilities.GenerateHsvSpectrum();

            // 乱数作成
            Random rnd = new Random();

            // 乱数を作成
            var now_per = rnd.NextDouble();
            // These two values are drawn once per call, so with Elastic every stroke gets the same
            // width and height factors.
            var now_inv = rnd.NextDouble();

            Color rgbcolor = new Color();
            // For RandomRGB a single offset colour is chosen once per call and added to every
            // stroke. Each channel is NextDouble()*255 truncated, so it falls in 0..254.
            if (color_mode == StrokeColorShakeMode.RandomRGB)
            {
                byte r = (byte)((uint)(rand.NextDouble() * 255d) & 255u);
                byte g = (byte)((uint)(rand.NextDouble() * 255d) & 255u);
                byte b = (byte)((uint)(rand.NextDouble() * 255d) & 255u);

                rgbcolor = Color.FromArgb(255, r, g, b);
            }

            // r1 gives a fresh factor for every point in Wriggle mode.
            r1 = new Random();

            GUIDStroke stroke;
            for (i = 0; i < target.Count; i++)
            {
                stroke = target[i];

                // diff_x and diff_y are the fractional parts of the first point's coordinates,
                // used as a per-stroke phase offset by the *Each modes. The int cast truncates
                // toward zero, so for X = 12.3 the value is 0.3 and for X = -12.3 it is -0.3. Each
                // stroke needs at least one point here.
                diff_x = stroke.StylusPoints[0].X - (int)stroke.StylusPoints[0].X;
                diff_y = stroke.StylusPoints[0].Y - (int)stroke.StylusPoints[0].Y;

                if (motion_mode == StrokeMotionShakeMode.Wriggle)
                {
                    // Pressure must be honoured when rendering, otherwise the per-point pressure
                    // changes below would have no visible effect.
                    stroke.DrawingAttributes.IgnorePressure = false;

                    float mag;
                    for (count = 0; count < stroke.StylusPoints.Count; count++)
                    {
                        StylusPoint sp = stroke.StylusPoints[count];

                        // mag is in [0.5, 1.5), so each point's pressure is scaled randomly
                        // between half and one and a half times its current value; for example 0.5
                        // × 1.3 gives 0.65.
                        mag = (float)(r1.NextDouble() + 0.5);
                        var pp = (float)(sp.PressureFactor * mag);

                        // Keeps the pressure within [0, 1], so 0.8 × 1.4 = 1.12 is stored as 1.
                        if (1f < pp)
                        {
                            pp = 1f;
                        }
                        else if (pp < 0f)
                        {
                            pp = 0f;
                        }

                        sp.PressureFactor = pp;
                        // StylusPoint is a value type, so the changed copy has to be written back
                        // into the collection.
                        stroke.StylusPoints[count] = sp;
                    }
                }
                else if (motion_mode == StrokeMotionShakeMode.Elastic)
                {
                    // Both factors are in [0.5, 1.5) and are applied to the stroke's current size,
                    // so every stroke grows or shrinks by the same ratio.
                    ChangeStrokeSize(stroke, now_per + 0.5, now_inv + 0.5);
                }
                else if (motion_mode == StrokeMotionShakeMode.ElasticEach)
                {
                    // New random factors are drawn for each stroke, so strokes change size
                    // independently.
                    ChangeStrokeSize(stroke, rnd.NextDouble() + 0.5, rnd.NextDouble() + 0.5);
                }
                else if (motion_mode == StrokeMotionShakeMode.HeartBeat || motion_mode == StrokeMotionShakeMode.HeartBeatEach)
                {
                    // The rate is multiplied by 4, so one sweep of normalized_rate from 0 to 1
                    // runs through four size pulses.
                    double now = normalized_rate * 4d;

                    // 拡大・縮小の割合を決定
                    double mag_x = now;
                    double mag_y = now;

                    // Adding the fractional offsets of the first point shifts each stroke's pulse
                    // phase, so strokes do not pulse in step.
                    if (motion_mode == StrokeMotionShakeMode.HeartBeatEach)
                    {
                        mag_x = mag_x + diff_x;
                        mag_y = mag_y + diff_y;
                    }

                    // These loops wrap the value into [0, 1] by whole steps; 0 and exactly 1 are
                    // left as they are.
                    if (mag_x < 0d)
                    {
                        do
                        {
                            mag_x = mag_x + 1d;
                        } while (mag_x < 0d);
                    }
                    if (1d < mag_x)
                    {
                        do
                        {
                            mag_x = mag_x - 1d;
                        } while (1d < mag_x);
                    }

                    if (mag_y < 0d)
                    {
                        do
                        {
                            mag_y = mag_y + 1d;
                        } while (mag_y < 0d);
                    }
                    if (1d < mag_y)
                    {
                        do
                        {
                            mag_y = mag_y - 1d;
                        } while (1d < mag_y);
                    }

                    // Doubling and folding values above 1 turns the wrapped phase into a triangle
                    // wave: 0 goes to 0, 0.25 to 0.5, 0.5 to 1 and 0.75 to 0.5.
                    mag_x = mag_x * 2d;
                    if (1d < mag_x)
                    {
                        mag_x = 2d - mag_x;
                    }
                    mag_y = mag_y * 2d;
                    if (1d < mag_y)
                    {
                        mag_y = 2d - mag_y;
                    }

                    // Raising the low part of the wave to 0.5 leaves the stroke at its base size
                    // for half of each pulse.
                    if (mag_x < 0.5)
                    {
                        mag_x = 0.5d;
                    }
                    if (mag_y < 0.5)
                    {
                        mag_y = 0.5d;
                    }

                    // The final factor is in [1.0, 1.5]. For example, rate 0.1 gives 0.4, which
                    // doubles to 0.8, and the factor is 1.3; rate 0.3 gives 1.2, which wraps to
                    // 0.2 and doubles to 0.4, is raised to 0.5, and the factor is 1.0.
                    ChangeStrokeSize(stroke, mag_x + 0.5, mag_y + 0.5);
                }

                if (movement_mode == StrokeMovementShakeMode.Quake)
                {
                    // One offset in [-0.1, 0.1) is drawn per stroke and used on both axes, so the
                    // whole stroke jumps diagonally and keeps its shape.
                    double move_value = (rnd.NextDouble() - 0.5) * 0.2d;
                    for (count = 0; count < stroke.StylusPoints.Count; count++)
                    {
                        StylusPoint sp = stroke.StylusPoints[count];

                        // The shift is relative to the pen size: with Width 10 and move_value
                        // 0.05, X moves by 0.5.
                        double move_x_value = stroke.DrawingAttributes.Width * move_value;
                        sp.X = sp.X + move_x_value;
                        double move_y_value = stroke.DrawingAttributes.Height * move_value;
                        sp.Y = sp.Y + move_y_value;

                        stroke.StylusPoints[count] = sp;
                    }
                }
                else if (movement_mode == StrokeMovementShakeMode.SlideRtoL)
                {
                    // The offset runs linearly from +source_w at rate 0, through 0 at rate 0.5, to
                    // -source_w at rate 1, so the stroke slides right to left across the source
                    // width.
                    StrokeUtil.ShiftStroke(stroke, -((normalized_rate - 0.5d) * source_w * 2d), 0d);
                }
                else if (movement_mode == StrokeMovementShakeMode.SlideLtoR)
                {
                    // This is the mirror of SlideRtoL: -source_w at rate 0 up to +source_w at rate
                    // 1.
                    StrokeUtil.ShiftStroke(stroke, (normalized_rate - 0.5d) * source_w * 2d, 0d);
                }
                else if (movement_mode == StrokeMovementShakeMode.SlideBtoT)
                {
                    // This works like the horizontal slides but uses source_h: +source_h at rate 0
                    // down to -source_h at rate 1.
                    StrokeUtil.ShiftStroke(stroke, 0d, -((normalized_rate - 0.5d) * source_h * 2d));
                }
                else if (movement_mode == StrokeMovementShakeMode.SlideTtoB)
                {
                    // The offset goes from -source_h at rate 0 to +source_h at rate 1.
                    StrokeUtil.ShiftStroke(stroke, 0d, (normalized_rate - 0.5d) * source_h * 2d);
                }

                if (color_mode == StrokeColorShakeMode.RandomRGB)
                {
                    // Each channel is the stroke's current value plus the per-call random offset.
                    // The sum is at most 254 + 255, so only the single wrap below is needed.
                    target_rgb = stroke.DrawingAttributes.Color.R;
                    offset_rgb = rgbcolor.R;

                    int r = target_rgb + offset_rgb;
                    if (255 < r)
                    {
                        // For sums between 256 and 510 the quotient is 0, so the channel becomes r
                        // - 255; for example 200 + 100 = 300 becomes 45.
                        r = (-255 - ((r - 256) / 255) * 255) + r;
                    }

                    target_rgb = stroke.DrawingAttributes.Color.G;
                    offset_rgb = rgbcolor.G;

                    int g = target_rgb + offset_rgb;
                    if (255 < g)
                    {
                        g = (-255 - (((g - 256) / 255)) * 255) + g;
                    }

                    target_rgb = stroke.DrawingAttributes.Color.B;
                    offset_rgb = rgbcolor.B;

                    int b = target_rgb + offset_rgb;
                    if (255 < b)
                    {
                        b = (-255 - ((b - 256) / 255) * 255) + b;
                    }

                    byte a = stroke.DrawingAttributes.Color.A;
                    // The stroke's own alpha is kept; only the RGB part is replaced.
                    Color unnamedColor = Color.FromArgb(a, (byte)r, (byte)g, (byte)b);

                    stroke.DrawingAttributes.Color = unnamedColor;
                }
                else if (color_mode == StrokeColorShakeMode.RandomRGBEach)
                {
                    // A new random colour is drawn for each stroke, with each channel in 0..254,
                    // and the stroke's alpha is kept.
                    byte r = (byte)((uint)(rand.NextDouble() * 255d) & 255u);
                    byte g = (byte)((uint)(rand.NextDouble() * 255d) & 255u);
                    byte b = (byte)((uint)(rand.NextDouble() * 255d) & 255u);

                    byte a = stroke.DrawingAttributes.Color.A;
                    Color unnamedColor = Color.FromArgb(a, r, g, b);

                    stroke.DrawingAttributes.Color = unnamedColor;
                }
                else if (color_mode == StrokeColorShakeMode.LinearSpectrum || color_mode == StrokeColorShakeMode.LinearHighSpeedSpectrum || color_mode == StrokeColorShakeMode.LinearSpectrumEach || color_mode == StrokeColorShakeMode.LinearHighSpeedSpectrumEach)
                {
                    // The rate is doubled, so one sweep of normalized_rate passes through the
                    // spectrum twice.
                    var fix_rate = normalized_rate * 2d;

                    if (color_mode == StrokeColorShakeMode.LinearHighSpeedSpectrum || color_mode == StrokeColorShakeMode.LinearHighSpeedSpectrumEach)
                    {
                        // だいたい4倍速にする。
                        fix_rate = fix_rate * 4d;
                    }

                    if (color_mode == StrokeColorShakeMode.LinearSpectrumEach || color_mode == StrokeColorShakeMode.LinearHighSpeedSpectrumEach)
                    {
                        // The per-stroke fractional offset shifts each stroke to a different place
                        // in the spectrum.
                        fix_rate = diff_y + diff_x + fix_rate;
                    }

                    // Wraps the phase into [0, 1] so that it can be used as a fraction of the
                    // spectrum length.
                    if (fix_rate < 0d)
                    {
                        do
                        {
                            fix_rate = fix_rate + 1d;
                        } while (fix_rate < 0d);
                    }
                    if (1d < fix_rate)
                    {
                        do
                        {
                            fix_rate = fix_rate - 1d;
                        } while (1d < fix_rate);
                    }

                    // With a spectrum of 100 entries and a phase of 0.25, the index is 25. A phase
                    // of exactly 1 gives 100, which the branch below clamps to 99.
                    int target_color_index = (int)(spectrum.Count * fix_rate);

                    // 補正数がー数だったときの補正
                    if (target_color_index < 0)
                    {
                        target_color_index = 0;
                    }
                    // 補正数がスペクトル数を超えたときの補正
                    else if (target_color_index >= spectrum.Count)
                    {
                        target_color_index = spectrum.Count - 1;
                    }

                    var hsv = ColorUtilities.ConvertRgbToHsv((int)stroke.DrawingAttributes.Color.R, (int)stroke.DrawingAttributes.Color.G, (int)stroke.DrawingAttributes.Color.B);
                    // The stroke's current hue, as a fraction of 360 degrees, is added as an index
                    // offset. Strokes therefore keep their relative hue differences while all of
                    // them move along the spectrum.
                    target_color_index = (int)(spectrum.Count * (hsv.H / 360d)) + target_color_index;
                    // The modulo wraps the combined index back into the list. With 100 entries,
                    // base 25 and hue 300° (offset 83), the index is 108, which becomes 8.
                    target_color_index = target_color_index % spectrum.Count;

                    Color updatedColor = spectrum[target_color_index];
                    // Only the RGB values come from the spectrum; the stroke's alpha is kept.
                    updatedColor = Color.FromArgb(stroke.DrawingAttributes.Color.A, updatedColor.R, updatedColor.G, updatedColor.B);
                    stroke.DrawingAttributes.Color = updatedColor;
                }

                if (blink_mode != StrokeBlinkShakeMode.None)
                {
                    // The blink phase starts as the doubled rate, so one sweep of normalized_rate
                    // gives two blink cycles; the HighSpeed modes double it again.
                    var fix_rate = normalized_rate * 2d;

                    if (blink_mode == StrokeBlinkShakeMode.LinearHighSpeed || blink_mode == StrokeBlinkShakeMode.LinearHighSpeedEach)
                    {
                        // だいたい倍速にする。
                        fix_rate = fix_rate * 2d;
                    }

                    if (blink_mode == StrokeBlinkShakeMode.LinearEach || blink_mode == StrokeBlinkShakeMode.LinearHighSpeedEach)
                    {
                        // The per-stroke fractional offset makes each stroke blink on its own
                        // schedule.
                        fix_rate = diff_y + diff_x + fix_rate;
                    }

                    // Wraps the phase into [0, 1] before it is shaped into an alpha factor.
                    if (fix_rate < 0d)
                    {
                        do
                        {
                            fix_rate = fix_rate + 1d;
                        }
                        while (fix_rate < 0d);
                    }
                    if (1d < fix_rate)
                    {
                        do
                        {
                            fix_rate = fix_rate - 1d;
                        }
                        while (1d < fix_rate);
                    }

                    // Folding gives a triangle wave: a phase of 0.25 gives 0.5, 0.5 gives 1 and
                    // 0.75 gives 0.5.
                    double new_alpha_rate = fix_rate * 2d;
                    if (1d < new_alpha_rate)
                    {
                        new_alpha_rate = 2d - new_alpha_rate;
                    }

                    // Doubling and capping at 1 keeps the stroke fully visible for half of each
                    // cycle and fades it only near the ends. For example, phase 0.1 gives a factor
                    // of 0.4, while phase 0.3 gives 1.2, which is capped to 1.
                    new_alpha_rate = new_alpha_rate * 2d;
                    if (1d < new_alpha_rate)
                    {
                        new_alpha_rate = 1d;
                    }

                    var new_color = stroke.DrawingAttributes.Color;
                    // The factor multiplies the stroke's current alpha rather than setting a new
                    // one, so alpha 200 × 0.4 = 80. A factor of 1 keeps the alpha as it is.
                    new_color.A = (byte)((uint)(new_color.A * new_alpha_rate) & 255u);
                    stroke.DrawingAttributes.Color = new_color;
                }
            }
            // True tells the caller that at least one stroke was processed with at least one
            // active mode.
            return true;
        }

        /// <summary>
        /// ストローク集の各ストローク太さを倍率変更する
        /// </summary>
        /// <param name="target"></param>
        /// <param name="rate_w"></param>
        /// <param name="rate_h"></param>
        public static void ChangeStrokeSize(GUIDStroke target, double rate_w, double rate_h)
        {
            // Each axis is scaled from the pen's current size, so calling this repeatedly on the
            // same stroke compounds the factors.
            double del_val;

            // 置き換え
            del_val = (target.DrawingAttributes.Width * rate_w);
            // Keeps the new width within the range that DrawingAttributes accepts for Width.
            if (del_val < DrawingAttributes.MinWidth)
            {
                del_val = DrawingAttributes.MinWidth;
            }
            else if (del_val > DrawingAttributes.MaxWidth)
            {
                del_val = DrawingAttributes.MaxWidth;
            }
            target.DrawingAttributes.Width = del_val;


            // Height is handled the same way, against DrawingAttributes.MinHeight and MaxHeight.
            del_val = (target.DrawingAttributes.Height * rate_h);
            if (del_val < DrawingAttributes.MinHeight)
            {
                del_val = DrawingAttributes.MinHeight;
            }
            else if (del_val > DrawingAttributes.MaxHeight)
            {
                del_val = DrawingAttributes.MaxHeight;
            }
            target.DrawingAttributes.Height = del_val;
        }
        
        /// <summary>
        /// 指定の書き込み時間の時点で存在しているストロークだけを含んだ、描画アニメ用ストローク集を作成する
        /// </summary>
        /// <param name="read_time">描画アニメで参照する時点</param>
        /// <param name="target">書き込み時間を所有しているカスタムストローク集</param>
        /// <returns></returns>
        public static GUIDStrokeCollection CreateDrawAnimeStrokeCollectionCore(long read_time, CustomStrokeCollection target)
        {
            // A null or empty source gives an empty collection rather than null.
            GUIDStrokeCollection result = new GUIDStrokeCollection();
            if (target != null && target.Count != 0)
            {
                foreach (CustomStroke stroke in target)
                {
                    StylusPointCollection temp_stylus_points = new StylusPointCollection();
                    // Only points plotted at or before read_time are kept, in their original
                    // order. With plot times 0, 10 and 20 and a read_time of 15, the first two
                    // points survive.
                    foreach (CustomStylusPoint stylus_point in stroke.CustomStylusPoints)
                    {
                        if (stylus_point.PlotTime <= read_time)
                        {
                            StylusPoint source = stylus_point.ConvertToStylusPoint();
                            temp_stylus_points.Add(source);
                        }
                    }
                    // Strokes that have not started by read_time are left out entirely, because a
                    // stroke cannot be built from zero points.
                    if (temp_stylus_points.Count != 0)
                    {
                        GUIDStroke tempStroke = new GUIDStroke(temp_stylus_points);
                        // The stroke gets a clone of the source's drawing attributes and the
                        // source's Guid, so later Guid comparisons treat the partial stroke as the
                        // original.
                        tempStroke.DrawingAttributes = stroke.drawingAttributes.Clone();
                        tempStroke.Guid = stroke.Guid;
                        result.Add(tempStroke);
                    }
                }
                return result;
            }
            return result;
        }
        /// <summary>
        /// 指定された経過時間の時点で消えているべきストロークだけを含んだ、消去アニメ用ストローク集を作成する
        /// </summary>
        /// <param name="rate">描画アニメで参照する時点</param>
        /// <param name="target">書き込み時間を所有しているカスタムストローク集</param>
        /// <returns></returns>
        public static GUIDStrokeCollection CreateEraseAnimeStrokeCollectionCore(double rate, CustomStrokeCollection target)
        {
            GUIDStrokeCollection result = new GUIDStrokeCollection();
            if (target != null && target.Count != 0)
            {
                foreach (CustomStroke stroke in target)
                {
                    // The first rate fraction of each stroke's points is dropped from the start.
                    // With 10 points, rate 0 keeps all 10, rate 0.5 keeps points 5..9, and rate 1
                    // keeps none.
                    int copy_start_count = (int)(stroke.CustomStylusPoints.Count * rate);

                    int copy_end_count = stroke.CustomStylusPoints.Count;

                    int copy_diff = copy_end_count - copy_start_count;

                    // When no points remain, as at rate 1 or above, the stroke is left out of the
                    // result.
                    if (copy_diff > 0)
                    {
                        StylusPointCollection temp_stylus_points = new StylusPointCollection();
                        for (int i = copy_start_count; i < copy_end_count; i++)
                        {
                            StylusPoint add_point = stroke.CustomStylusPoints[i].ConvertToStylusPoint();
                            temp_stylus_points.Add(add_point);
                        }
                        GUIDStroke addGUIDStroke = new GUIDStroke(temp_stylus_points);
                        // The attributes are cloned and the Guid copied, so the shortened stroke
                        // keeps its look and its identity.
                        addGUIDStroke.DrawingAttributes = stroke.drawingAttributes.Clone();
                        addGUIDStroke.Guid = stroke.Guid;
                        result.Add(addGUIDStroke);
                    }
                }
                return result;
            }
            return result;
        }
        
        /// <summary>
        /// add,removeに指定したストローク集を適切に作用させる。
        /// </summary>
        /// <param name="add"></param>
        /// <param name="remove"></param>
        /// <param name="target"></param>
        public static void ApplyChangeToCollection(GUIDStrokeCollection add, GUIDStrokeCollection remove, GUIDStrokeCollection target)
        {
            // 追加の作用を適用する
            if (add != null && add.Count != 0)
            {
                // A clone of add is appended, so the strokes placed in target are not the same
                // instances as those in add.
                target.Add(add.Clone());
            }

            // あとで違うストローク集が同じものとして扱われるために、再チェックするのが面倒くさいが、
            // GUIDが付するまでは仕方ない。
            if (remove != null && remove.Count != 0)
            {
                // 消去ストロークの集「remove」のオブジェクトより、
                // 消去対象が、再描画ストロークの集「target」に含まれているかを検索し、含まれていれば
                // リストにためておく
                List<GUIDStroke> removeIndexList = new List<GUIDStroke>();
                // Removal matches by Guid through PrepareStroke, not by reference, so a stroke in
                // remove that is a different instance with the same Guid still removes the stroke
                // in target.
                foreach (GUIDStroke removeObject in remove)
                {
                    foreach (GUIDStroke target_find in target)
                    {
                        if (PrepareStroke(removeObject, target_find))
                        {
                            if (!removeIndexList.Contains(target_find))
                            {
                                // リストに格納されていなかったら追加
                                removeIndexList.Add(target_find);
                            }
                            // Only the first Guid match in target is taken for each stroke in
                            // remove; a second target stroke with the same Guid stays unless
                            // remove holds another entry for that Guid.
                            break;
                        }
                    }
                }

                // Removal happens after the search has finished, so target is not changed while it
                // is being enumerated.
                foreach (GUIDStroke removeRef in removeIndexList)
                {
                    target.Remove(removeRef);
                }
            }
        }
        
        /// <summary>
        /// 同じ形に形成し直したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="refer"></param>
        /// <param name="target_origin"></param>
        /// <param name="refer_origin"></param>
        /// <param name="rate_x"></param>
        /// <param name="rate_y"></param>
        public static void ShiftStroke(GUIDStroke target, GUIDStroke refer, Point target_origin, Point refer_origin, double rate_x, double rate_y)
        {
            // Each point is mapped with p' = refer_origin + (p - target_origin) × rate. With
            // target_origin (10,10), refer_origin (100,50) and rate 2, the point (15,12) becomes
            // (110,54).
            double x_diff = 0;
            double y_diff = 0;
            for (int i = 0; i < target.StylusPoints.Count; i++)
            {
                StylusPoint sp = target.StylusPoints[i];
                x_diff = sp.X - target_origin.X;
                x_diff = x_diff * rate_x;
                sp.X = refer_origin.X + x_diff;

                y_diff = sp.Y - target_origin.Y;
                y_diff = y_diff * rate_y;
                sp.Y = refer_origin.Y + y_diff;

                // StylusPoint is a value type, so the moved copy has to be stored back at the same
                // index.
                target.StylusPoints[i] = sp;
            }

            // Only the pen width and height are taken from refer; the colour and other attributes
            // of target stay as they are.
            target.DrawingAttributes.Width = refer.DrawingAttributes.Width;
            target.DrawingAttributes.Height = refer.DrawingAttributes.Height;
        }

        /// <summary>
        /// 同じ位置に移動したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="diff_x"></param>
        /// <param name="diff_y"></param>
        public static void ShiftStroke(GUIDStroke target, double diff_x, double diff_y)
        {
            // Moves every point by the same offset and leaves the drawing attributes unchanged;
            // the stroke is changed in place.
            for (int i = 0; i < target.StylusPoints.Count; i++)
            {
                StylusPoint sp = target.StylusPoints[i];

                sp.X = sp.X + diff_x;
                sp.Y = sp.Y + diff_y;

                target.StylusPoints[i] = sp;
            }
        }

        /// <summary>
        /// 同じ形に形成し直したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="refer"></param>
        /// <param name="target_origin"></param>
        /// <param name="refer_origin"></param>
        /// <param name="rate_x"></param>
        /// <param name="rate_y"></param>
        public static CustomStroke CreateShiftStroke(CustomStroke target, GUIDStroke refer, Point target_origin, Point refer_origin, double rate_x, double rate_y)
        {
            // The CustomStroke is cloned first, so target itself is not changed.
            CustomStroke result_stroke = target.Clone();
            double x_diff = 0;
            double y_diff = 0;
            StylusPoint sp;

            for (int i = 0; i < result_stroke.CustomStylusPoints.Count; i++)
            {
                // The point is converted to a StylusPoint only to do the calculation; the results
                // are written back to the custom point's X and Y, so its other data, such as
                // PlotTime, is kept.
                sp = result_stroke.CustomStylusPoints[i].ConvertToStylusPoint();

                x_diff = sp.X - target_origin.X;
                x_diff = x_diff * rate_x;
                sp.X = refer_origin.X + x_diff;

                result_stroke.CustomStylusPoints[i].X = sp.X;

                y_diff = sp.Y - target_origin.Y;
                y_diff = y_diff * rate_y;
                sp.Y = refer_origin.Y + y_diff;

                result_stroke.CustomStylusPoints[i].Y = sp.Y;
            }

            // The pen size is copied from refer through the custom stroke's width and height
            // members.
            result_stroke.drawingAttributesWidth = refer.DrawingAttributes.Width;
            result_stroke.drawingAttributesHeight = refer.DrawingAttributes.Height;

            return result_stroke;
        }

        /// <summary>
        /// 同じ形に形成し直したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="refer"></param>
        /// <param name="target_origin"></param>
        /// <param name="refer_origin"></param>
        /// <param name="rate_x"></param>
        /// <param name="rate_y"></param>
        public static GUIDStroke CreateShiftStroke(GUIDStroke target, GUIDStroke refer, Point target_origin, Point refer_origin, double rate_x, double rate_y)
        {
            // Clones and then uses the in-place ShiftStroke overload, so the result has the same
            // mapping and pen-size copy as that overload.
            GUIDStroke result_stroke = target.Clone();
            ShiftStroke(result_stroke, refer, target_origin, refer_origin, rate_x, rate_y);

            return result_stroke;
        }

        /// <summary>
        /// 同じ位置に移動したストロークを返す
        /// </summary>
        /// <param name="base"></param>
        /// <param name="diff_x"></param>
        /// <param name="diff_y"></param>
        public static CustomStroke CreateShiftStroke(CustomStroke @base, double diff_x, double diff_y)
        {
            // The base stroke is cloned, and only the clone's custom points are moved by diff_x
            // and diff_y.
            CustomStroke result_stroke = @base.Clone();

            for (int i = 0; i < result_stroke.CustomStylusPoints.Count; i++)
            {
                result_stroke.CustomStylusPoints[i].X = result_stroke.CustomStylusPoints[i].X + diff_x;
                result_stroke.CustomStylusPoints[i].Y = result_stroke.CustomStylusPoints[i].Y + diff_y;
            }

            return result_stroke;
        }

        /// <summary>
        /// 同じ位置に移動したストロークを返す
        /// </summary>
        /// <param name="base"></param>
        /// <param name="diff_x"></param>
        /// <param name="diff_y"></param>
        public static GUIDStroke CreateShiftStroke(GUIDStroke @base, double diff_x, double diff_y)
        {
            // Clones and then translates in place, leaving @base untouched.
            GUIDStroke result_stroke = @base.Clone();
            ShiftStroke(result_stroke, diff_x, diff_y);
            return result_stroke;
        }

        /// <summary>
        /// 指定したストローク集に含まれたすべてのターゲットストロークに対し、同じ形に形成し直したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="refer"></param>
        /// <param name="target_origin"></param>
        /// <param name="refer_origin"></param>
        /// <param name="rate_x"></param>
        /// <param name="rate_y"></param>
        public static CustomStrokeCollection CreateShiftStrokeCollection(CustomStrokeCollection target, GUIDStroke refer, Point target_origin, Point refer_origin, double rate_x, double rate_y)
        {
            // Every stroke goes through the same mapping with one shared pair of origins and
            // rates, so the group keeps its relative layout while it is moved and scaled.
            CustomStrokeCollection result_strokes = new CustomStrokeCollection();
            foreach (CustomStroke stroke in target)
            {
                result_strokes.Add(CreateShiftStroke(stroke, refer, target_origin, refer_origin, rate_x, rate_y));
            }

            return result_strokes;
        }

        /// <summary>
        /// 指定したストローク集に含まれたすべてのターゲットストロークに対し、同じ形に形成し直したストロークを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="refer"></param>
        /// <param name="target_origin"></param>
        /// <param name="refer_origin"></param>
        /// <param name="rate_x"></param>
        /// <param name="rate_y"></param>
        public static GUIDStrokeCollection CreateShiftStrokeCollection(GUIDStrokeCollection target, GUIDStroke refer, Point target_origin, Point refer_origin, double rate_x, double rate_y)
        {
            // This is the GUIDStroke form of the collection mapping; each result is a new, shifted
            // clone.
            GUIDStrokeCollection result_strokes = new GUIDStrokeCollection();
            foreach (GUIDStroke stroke in target)
            {
                result_strokes.Add(CreateShiftStroke(stroke, refer, target_origin, refer_origin, rate_x, rate_y));
            }

            return result_strokes;
        }

        /// <summary>
        /// 指定したストローク集に含まれたすべてのターゲットストロークに対し、同じ位置に移動したストロークを返す
        /// </summary>
        /// <param name="base"></param>
        /// <param name="diff_x"></param>
        /// <param name="diff_y"></param>
        public static CustomStrokeCollection CreateShiftStrokeCollection(CustomStrokeCollection @base, double diff_x, double diff_y)
        {
            // Every stroke in @base is cloned and moved by the same offset, in its original order.
            CustomStrokeCollection result_strokes = new CustomStrokeCollection();
            foreach (CustomStroke stroke in @base)
            {
                result_strokes.Add(CreateShiftStroke(stroke, diff_x, diff_y));
            }

            return result_strokes;
        }

        /// <summary>
        /// 指定したストローク集に含まれたすべてのターゲットストロークに対し、同じ位置に移動したストロークを返す
        /// </summary>
        /// <param name="base"></param>
        /// <param name="diff_x"></param>
        /// <param name="diff_y"></param>
        public static GUIDStrokeCollection CreateShiftStrokeCollection(GUIDStrokeCollection @base, double diff_x, double diff_y)
        {
            // Every stroke is cloned and translated by the same offset, and the source collection
            // is not changed.
            GUIDStrokeCollection result_strokes = new GUIDStrokeCollection();
            foreach (GUIDStroke stroke in @base)
            {
                result_strokes.Add(CreateShiftStroke(stroke, diff_x, diff_y));
            }

            return result_strokes;
        }

        /// <summary>
        /// ストローク集のうち、完全重複したストロークを消去したストローク集を作成する
        /// </summary>
        /// <param name="base"></param>
        public static GUIDStrokeCollection CoordinateMultipleStrokeCollection(GUIDStrokeCollection @base)
        {
            // The work is done on a clone, so the list in @base is left as it is.
            GUIDStrokeCollection result_collection = @base.Clone();

            int index, sub_index;
            List<GUIDStroke> removeList = new List<GUIDStroke>();
            // まずは、ストローク集をリスト化する。
            for (index = 0; index < result_collection.Count - 1; index++)
            {
                // まだ調査していないストロークの集から、消去対象のストロークを発見する
                for (sub_index = index + 1; sub_index < result_collection.Count; sub_index++)
                {
                    // Strokes count as duplicates when their Guids match, whatever their shape or
                    // colour.
                    if (result_collection[index].Guid == result_collection[sub_index].Guid)
                    {
                        // 指定されたストロークが登録されていない場合、新規追加する
                        if (!removeList.Contains(result_collection[index]))
                        {
                            // The earlier stroke of a matching pair is marked for removal, so the
                            // last stroke with each Guid survives. For Guids [A,B,A,A], positions
                            // 0 and 2 are removed and the result is [B,A].
                            removeList.Add(result_collection[index]);
                        }
                        // Only one later match is needed to mark this stroke, so the inner search
                        // stops there.
                        break;
                    }
                }
            }

            // Removal happens after both loops, so the indexes used above stay valid during the
            // search.
            foreach (GUIDStroke removeStroke in removeList)
            {
                result_collection.Remove(removeStroke);
            }

            return result_collection;
        }

        /// <summary>
        /// 指定されたストローク集の先頭に所属している色をもとに、ストローク集の筆記スタイルを指定する
        /// </summary>
        /// <param name="style_mode"></param>
        /// <param name="target"></param>
        public static GUIDStrokeCollection CreateStyleStrokeCollectionCore(StrokeStyleMode style_mode, GUIDStrokeCollection target)
        {
            // An empty input gives an empty result instead of failing at target[0].
            GUIDStrokeCollection result = new GUIDStrokeCollection();
            if (target.Count == 0)
            {
                return result;
            }

            GUIDStroke stroke;

            // Only the first stroke in the collection is used; all other strokes are ignored.
            Color targetColor = target[0].DrawingAttributes.Color;
            Color monoCompliColor = ColorUtilities.GetComplimentaryMonoColor(targetColor);
            Color compliColor = ColorUtilities.GetComplimentaryColor(targetColor);

            // ストロークの色を取得する。
            Color normalColor = new Color();
            Color outterColor = new Color();


            // スタイルの指定により、どこまで書き込むのか設定する
            switch (style_mode)
            {
                // TwoStrokes draws only a complementary-colour border, while the ThreeStrokes
                // modes add an outer border and differ in which layer gets the mono complementary
                // colour.
                case StrokeStyleMode.TwoStrokes:
                    normalColor = compliColor;
                    break;
                case StrokeStyleMode.ThreeStrokes1stBackIsMono:
                    normalColor = monoCompliColor;
                    outterColor = compliColor;
                    break;
                case StrokeStyleMode.ThreeStrokes2ndBackIsMono:
                    normalColor = compliColor;
                    outterColor = monoCompliColor;
                    break;
                // Any other style gives only an unchanged clone of the first stroke.
                default:
                    result.Add(target[0].Clone());
                    return result;
            }

            // The outer layer is 1.75 times the pen size. Strokes are added from widest to
            // narrowest, so when the collection is drawn in order each narrower copy lies over the
            // wider one and looks like an outline.
            if (style_mode != StrokeStyleMode.TwoStrokes)
            {
                // 外枠描画用
                stroke = target[0].Clone();
                stroke.DrawingAttributes.Width = stroke.DrawingAttributes.Width * 1.75;
                stroke.DrawingAttributes.Height = stroke.DrawingAttributes.Height * 1.75;
                stroke.DrawingAttributes.Color = outterColor;
                result.Add(stroke);
            }

            // 中枠描画用
            stroke = target[0].Clone();
            // The middle layer is 1.25 times the pen size; the unscaled clone added after it comes
            // last and lies on top.
            stroke.DrawingAttributes.Width = stroke.DrawingAttributes.Width * 1.25;
            stroke.DrawingAttributes.Height = stroke.DrawingAttributes.Height * 1.25;
            stroke.DrawingAttributes.Color = normalColor;
            result.Add(stroke);

            // 通常描画用
            result.Add(target[0].Clone());

            // The result holds two strokes for TwoStrokes and three for the ThreeStrokes modes,
            // all clones of the first stroke.
            return result;
        }

        /// <summary>
        /// 指定されたストロークの色をもとに、最大の筆記スタイルを指定する
        /// </summary>
        /// <param name="style_mode"></param>
        /// <param name="target"></param>
        public static GUIDStrokeCollection CreateStyleStrokeCollectionCore(StrokeStyleMode style_mode, GUIDStroke target)
        {
            GUIDStrokeCollection result = new GUIDStrokeCollection();

            // ストロークがない場合、何もしない
            if (target.StylusPoints.Count == 0)
            {
                // A stroke with no points gives an empty result.
                return result;
            }

            // target itself is only put into a temporary collection; the core method clones it, so
            // target is not changed.
            result.Add(target);

            return CreateStyleStrokeCollectionCore(style_mode, result);
        }
        /// <summary>
        /// ストローク集合を大きさを指定してリペアする
        /// </summary>
        /// <param name="target"></param>
        /// <param name="x_rate"></param>
        /// <param name="y_rate"></param>
        /// <param name="change_size"></param>
        public static void RemakeStrokeCollection(CustomStrokeCollection target, double x_rate, double y_rate, [MarshalAs(UnmanagedType.U1)] bool change_size)
        {
            // Sizes and coordinates are scaled in place around the origin (0,0), not around the
            // strokes' bounds.
            double pos2 = 0;
            double pos1 = 0;

            foreach (CustomStroke stroke in target)
            {
                double newValue;
                if (change_size)
                {
                    // The scaled width is based on the current width from drawingAttributes and is
                    // stored through drawingAttributesWidth, within the DrawingAttributes limits.
                    newValue = stroke.drawingAttributes.Width * x_rate;
                    if (newValue < DrawingAttributes.MinWidth)
                    {
                        stroke.drawingAttributesWidth = DrawingAttributes.MinWidth;
                    }
                    else if (newValue > DrawingAttributes.MaxWidth)
                    {
                        stroke.drawingAttributesWidth = DrawingAttributes.MaxWidth;
                    }
                    else
                    {
                        stroke.drawingAttributesWidth = newValue;
                    }

                    newValue = stroke.drawingAttributes.Height * y_rate;
                    if (newValue < DrawingAttributes.MinHeight)
                    {
                        stroke.drawingAttributesHeight = DrawingAttributes.MinHeight;
                    }
                    else if (newValue > DrawingAttributes.MaxHeight)
                    {
                        stroke.drawingAttributesHeight = DrawingAttributes.MaxHeight;
                    }
                    else
                    {
                        stroke.drawingAttributesHeight = newValue;
                    }
                }

                // Each point is scaled and kept within StylusPoint.MinXY..MaxXY. With x_rate and
                // y_rate of 0.5, the point (200,100) becomes (100,50).
                for (int i = 0; i < stroke.CustomStylusPoints.Count; i++)
                {
                    StylusPoint stylus_point = stroke.CustomStylusPoints[i].ConvertToStylusPoint();

                    pos1 = stylus_point.X * x_rate;
                    if (pos1 < StylusPoint.MinXY)
                    {
                        stylus_point.X = StylusPoint.MinXY;
                    }
                    else if (pos1 > StylusPoint.MaxXY)
                    {
                        stylus_point.X = StylusPoint.MaxXY;
                    }
                    else
                    {
                        stylus_point.X = pos1;
                    }

                    pos2 = stylus_point.Y * y_rate;
                    if (pos2 < StylusPoint.MinXY)
                    {
                        stylus_point.Y = StylusPoint.MinXY;
                    }
                    else if (pos2 > StylusPoint.MaxXY)
                    {
                        stylus_point.Y = StylusPoint.MaxXY;
                    }
                    else
                    {
                        stylus_point.Y = pos2;
                    }

                    // Only X and Y are written back to the custom point, so its other data is
                    // kept.
                    stroke.CustomStylusPoints[i].X = stylus_point.X;
                    stroke.CustomStylusPoints[i].Y = stylus_point.Y;
                }
            }
        }

        /// <summary>
        /// ストローク集合を大きさを指定してリペアする
        /// </summary>
        /// <param name="target"></param>
        /// <param name="x_rate"></param>
        /// <param name="y_rate"></param>
        /// <param name="change_size"></param>
        public static void RemakeStrokeCollection(GUIDStrokeCollection target, double x_rate, double y_rate, [MarshalAs(UnmanagedType.U1)] bool change_size)
        {
            double pos2 = 0;
            double pos1 = 0;

            foreach (GUIDStroke stroke in target)
            {
                double newValue;
                if (change_size)
                {
                    // Pen size is scaled only when change_size is true; points are always scaled.
                    newValue = stroke.DrawingAttributes.Width * x_rate;
                    if (newValue < DrawingAttributes.MinWidth)
                    {
                        stroke.DrawingAttributes.Width = DrawingAttributes.MinWidth;
                    }
                    else if (newValue > DrawingAttributes.MaxWidth)
                    {
                        stroke.DrawingAttributes.Width = DrawingAttributes.MaxWidth;
                    }
                    else
                    {
                        stroke.DrawingAttributes.Width = newValue;
                    }

                    newValue = stroke.DrawingAttributes.Height * y_rate;
                    if (newValue < DrawingAttributes.MinHeight)
                    {
                        stroke.DrawingAttributes.Height = DrawingAttributes.MinHeight;
                    }
                    else if (newValue > DrawingAttributes.MaxHeight)
                    {
                        stroke.DrawingAttributes.Height = DrawingAttributes.MaxHeight;
                    }
                    else
                    {
                        stroke.DrawingAttributes.Height = newValue;
                    }
                }

                // Each point is scaled around (0,0) and kept within StylusPoint.MinXY..MaxXY.
                for (int i = 0; i < stroke.StylusPoints.Count; i++)
                {
                    StylusPoint stylus_point = stroke.StylusPoints[i];

                    pos1 = stylus_point.X * x_rate;
                    if (pos1 < StylusPoint.MinXY)
                    {
                        stylus_point.X = StylusPoint.MinXY;
                    }
                    else if (pos1 > StylusPoint.MaxXY)
                    {
                        stylus_point.X = StylusPoint.MaxXY;
                    }
                    else
                    {
                        stylus_point.X = pos1;
                    }

                    pos2 = stylus_point.Y * y_rate;
                    if (pos2 < StylusPoint.MinXY)
                    {
                        stylus_point.Y = StylusPoint.MinXY;
                    }
                    else if (pos2 > StylusPoint.MaxXY)
                    {
                        stylus_point.Y = StylusPoint.MaxXY;
                    }
                    else
                    {
                        stylus_point.Y = pos2;
                    }

                    // The scaled point is a copy, since StylusPoint is a value type, so it has to
                    // be stored back at its index.
                    stroke.StylusPoints[i] = stylus_point;
                }
            }
        }

        /// <summary>
        /// 指定したストローク集の中で、Zオーダーが1番前のストロークだけを含む集を返す
        /// </summary>
        /// <param name="target"></param>
        public static GUIDStrokeCollection TransformLastPoint(GUIDStrokeCollection target)
        {
            // A null or empty collection, or a last stroke with no points, gives an empty
            // collection.
            GUIDStrokeCollection resultTarget = new GUIDStrokeCollection();
            if (target != null)
            {
                if(target.Count != 0)
                {
                    // The last stroke in the collection is the one drawn on top.
                    int lastIndex = target.Count;

                    // Z軸がもっとも後ろにあるストロークから、最後の点を取り出して返す
                    int pointCount = target[lastIndex - 1].StylusPoints.Count;
                    if (pointCount != 0)
                    {
                        StylusPointCollection column = new StylusPointCollection();
                        // Only the final point of that stroke is kept, which gives a one-point
                        // stroke marking the pen's end position.
                        StylusPoint point = target[lastIndex - 1].StylusPoints[pointCount - 1];
                        column.Add(point);

                        GUIDStroke newStroke = new GUIDStroke(column);
                        newStroke.DrawingAttributes = target[lastIndex - 1].DrawingAttributes.Clone();
                        // The attributes are cloned and the Guid copied, so the marker keeps the
                        // pen look and identity of the stroke it came from.
                        newStroke.Guid = target[lastIndex - 1].Guid;
                        resultTarget.Add(newStroke);
                    }

                    return resultTarget;
                }
            }
            return resultTarget;
        }

        /// <summary>
        /// ストローク集をID列衣印字する
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static string ConvStrokeCollectionToString(StrokeCollection collection)
        {
            // result stays null if saving or encoding throws, so callers get null, not an empty
            // string, on failure.
            string result = null;
            MemoryStream stream;

            try
            {
                stream = new MemoryStream();

                // StrokeCollection.Save writes the strokes in Ink Serialized Format.
                collection.Save(stream);
                stream.Close();

                // ToArray still returns the stream's contents after Close, so closing first loses
                // no data.
                byte[] binary = stream.ToArray();
                // The binary data is Base64 encoded so it can be stored as text;
                // ConvStringToStrokeCollection reverses this.
                result = Convert.ToBase64String(binary);
            }
            catch (Exception Ex)
            {
                // Errors are only written to the debug output and are not passed on to the caller.
                Debug.Print("ConvStrokeCollectionToString error!" + "\n" + Ex.Message);
            }
            return result;
        }
        /// <summary>
        /// 文字列からストローク集を作成する
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static StrokeCollection ConvStringToStrokeCollection(string str)
        {
            MemoryStream memory = null;
            // This empty collection is the result whenever decoding fails, including for a null or
            // non-Base64 string.
            StrokeCollection resultColl = new StrokeCollection();

            try
            {
                byte[] binaryData = Convert.FromBase64String(str);

                memory = new MemoryStream(binaryData);
                // The collection is replaced only if the Ink Serialized Format data loads without
                // error.
                resultColl = new StrokeCollection(memory);
                memory.Close();
            }
            catch (Exception Ex)
            {
                Debug.Print("ConvStringToStrokeCollection error!" + "\n" + Ex.Message);
            }
            return resultColl;
        }
        /// <summary>
        /// 指定したストロークの筆記設定を、指定した値に入れ替える
        /// </summary>
        /// <param name="target"></param>
        /// <param name="param"></param>
        public static void UpdateDrawingAttributes(DrawingAttributes target, DrawingAttributes param)
        {
            // Eight properties are copied one by one, in place, so references to target's object
            // stay valid; anything else on target is left as it is.
            Color tempColor = param.Color;
            target.Color = tempColor;

            target.FitToCurve = param.FitToCurve;

            target.Height = param.Height;

            target.IgnorePressure = param.IgnorePressure;

            target.IsHighlighter = param.IsHighlighter;

            target.StylusTip = param.StylusTip;

            // Matrix is a value type, so target gets its own copy of the tip transform.
            Matrix tempMatrix = param.StylusTipTransform;
            target.StylusTipTransform = tempMatrix;

            target.Width = param.Width;
        }
    }
}
