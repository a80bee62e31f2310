/*
 * Defines the keyframe structs that the project editor saves and loads, the easing math they
 * share, and ink strokes tagged with a Guid. Each keyframe holds a time, a value and a role. Its
 * InterpolateValue blends from a caller's base value toward its own value by a rate, and its save
 * and load write and read one XML element with matching attribute names. Bezier keyframes first
 * pass the rate through EasingFunctions.ApplyEasing, which stores two control points in
 * BezierInterpolateHelper's static fields and then evaluates the curve, so those steps must run
 * back to back. ParamKeyframeComparer sorts keyframes by time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace AudioPlayback
{
    /// <summary>
    /// Evaluates a cubic Bezier easing curve that runs from (0,0) to (1,1), with its two inner
    /// control points held in static fields, so every caller in the process shares one curve. A
    /// caller sets the points with SetB and SetC and then calls GetInterpolationRate, which finds
    /// the curve parameter t for a given x and returns y at that t.
    /// </summary>
    sealed public class BezierInterpolateHelper
    {
        /// <summary>
        /// These bounds serve as the clamp limits for control points, as the fixed x and y of the
        /// curve's end points, and as the first search bracket for t.
        /// </summary>
        static double d_range_start = 0.0;
        static double d_range_end = 1.0;
        /// <summary>
        /// Inner control points B and C. They persist between calls, so any GetInterpolationRate
        /// uses whatever points were set last.
        /// </summary>
        static Point point_b = new Point(), point_c = new Point();
        /// <summary>
        /// Inverts x(t) = 3(1-t)^2 t Bx + 3(1-t) t^2 Cx + t^3 for t. It takes Newton steps and
        /// keeps them inside a bisection bracket [start_t, end_t] that narrows on every pass.
        /// </summary>
        static double solveT(double target_x)
        {
            // The first guess for t is the target x itself.
            double	_t = target_x;

            // The end values are returned exactly, so the search loop does not run for 0 or 1.
            if (target_x == d_range_start)
	        {
		        _t = d_range_start;
	        }
            else if (target_x == d_range_end)
            {
                _t = d_range_end;
            }
            else
            { 
                // The search bracket starts as the whole unit range and is narrowed on every pass.
                double	start_t = d_range_start;
                double	end_t = d_range_end;
                // The loop stops once the bracket is no wider than 1e-6. The t reached by then is
                // returned even if the error test below never passed.
                while (end_t - start_t > 0.000001)
                {
                    double	_x;
                    double	y_x;
                    double	dydx;

			        {// x=0からの結果を得る
				        // Computes x at the current t, using s = 1 - t. d1 is the C term, d2 adds
				        // the B term, and t^3 is the end point's term.
				        double	s = 1.0 - _t;
				        double	d1 = point_c.X * (System.Math.Pow(_t, 2) * 3 * s);
				        double	d2 = point_b.X * (System.Math.Pow(s, 2) * (_t * 3)) + d1;
				        _x = System.Math.Pow(_t, 3) + d2;
				        // Computes the derivative dx/dt = 3Bx(1 - 4t + 3t^2) + 3Cx(2t - 3t^2) +
				        // 3t^2. y_x keeps its sign for the Newton step, and dydx holds its
				        // magnitude for the tolerance tests.
				        double d3 = point_b.X * ((System.Math.Pow(_t, 2) * 3 + (1.0 - _t * 4.0)) * 3) + point_c.X * ((_t * 2 - System.Math.Pow(_t, 2) * 3) * 3);
				        y_x = System.Math.Pow(_t, 2) * 3 + d3;
				        dydx = System.Math.Abs(y_x);
			        }
        			
			        // Moves one bracket bound to t, keeping the side that holds target_x. If the
			        // curve is already past the target at t, the answer lies below t, so t becomes
			        // the upper bound.
			        if (target_x < _x)
			        {
                        end_t = _t;
			        }
			        else
			        {
                        start_t = _t;
			        }

			        {
				        // error is the signed x distance. It is positive when the guess overshoots
				        // the target.
				        double	error = _x - target_x;
				        // Accepts t when the x error is under 0.001 of the slope, which by the
				        // linear estimate error/slope puts t within about 0.001 of the root.
				        // Example with B=(0.8,0), C=(0.2,1) and target 0.5: t=0.5 gives x =
				        // 0.125+0.3+0.075 = 0.5, error 0 and slope 0.3, so 0.5 is returned on the
				        // first pass.
				        if (System.Math.Abs(error) < dydx * 0.001)
				        {
					        return _t;
				        }
        				
				        // A Newton step is taken only when the slope is not near zero, since
				        // dividing by a tiny slope would throw t far off.
				        if (dydx > 0.000001)
				        {
					        // Newton step: t minus the x error divided by dx/dt.
					        double	next_t = _t - error / y_x;
					        // A step landing on or beyond a bracket bound is replaced by the
					        // midpoint between t and the bound it overshot, so t stays inside
					        // [start_t, end_t].
					        if (end_t <= next_t)
					        {
						        _t = (end_t + _t) * 0.5;
					        }
					        else if (next_t <= start_t)
					        {
						        _t = (start_t + _t) * 0.5;
					        }
					        else
					        {
						        _t = next_t;
					        }
				        }
				        else
				        {
					        // With a flat slope the code falls back to plain bisection of the
					        // bracket.
					        _t = (start_t + end_t) * 0.5;
				        }
			        }
		        }
            }
            // Reached only for the two exact end values or when the bracket has shrunk below 1e-6.
            return _t;
        }

        /// <summary>
        /// Sets control point B, clamping each coordinate into [0, 1]; for example, SetB(1.4, -0.2)
        /// stores (1, 0). It must be called together with SetC before GetInterpolationRate for the
        /// evaluation to use these points.
        /// </summary>
        public static void SetB(double x_, double y_)
        {
            double x = x_, y = y_;

            if (x < d_range_start) point_b.X = d_range_start;
            else if (d_range_end < x) point_b.X = d_range_end;
            else point_b.X = x;

            if (y < d_range_start) point_b.Y = d_range_start;
            else if (d_range_end < y) point_b.Y = d_range_end;
            else point_b.Y = y;
        }
        /// <summary>
        /// Sets control point C with the same [0, 1] clamping as SetB.
        /// </summary>
        public static void SetC(double x_, double y_)
        {
            double x = x_, y = y_;

            if (x < d_range_start) point_c.X = d_range_start;
            else if (d_range_end < x) point_c.X = d_range_end;
            else point_c.X = x;

            if (y < d_range_start) point_c.Y = d_range_start;
            else if (d_range_end < y) point_c.Y = d_range_end;
            else point_c.Y = y;
        }

        /// <summary>
        /// Maps progress to an eased rate. Inputs at or below 0 give 0 and inputs at or above 1
        /// give 1. Anything between is solved for t by solveT and returned as y(t) = 3(1-t)^2 t By
        /// + 3(1-t) t^2 Cy + t^3, using the most recently set control points.
        /// </summary>
        public static double GetInterpolationRate(double keyFrameProgress)
        {
            // The early returns also keep solveT from seeing values outside the unit range.
            if (keyFrameProgress <= d_range_start) return d_range_start;
            if (d_range_end <= keyFrameProgress) return d_range_end;
            double	rate = keyFrameProgress;
            double t = solveT(rate);
            double	s = 1.0 - t;
            // Same polynomial shape as x in solveT, but built from the y coordinates of B and C.
            double d1 = point_c.Y * (System.Math.Pow(t, 2) * 3 * s);
            double d2 = point_b.Y * (System.Math.Pow(s, 2) * (t * 3)) + d1;
            return System.Math.Pow(t, 3) + d2;
        }
    }
}

/// <summary>
/// Picks the control points for each named easing type and evaluates the shared Bezier helper.
/// Because the points are static, the setting and the evaluation must run as one uninterrupted
/// sequence.
/// </summary>
internal sealed class EasingFunctions
{
    /// <summary>
    /// Types not matched below set no points, so the result then depends on the points left by the
    /// previous call; the Bezier keyframes swap General for EaseInW before calling here.
    /// </summary>
    public static double ApplyEasing(AudioPlayback.InterpolationTypes interpolateType, double keyFrameProgress)
    {
        if (AudioPlayback.InterpolationTypes.Linear == interpolateType)
        {
            // With B=(0,0) and C=(1,1), x(t) and y(t) are the same polynomial, so the output
            // equals the input; for example, 0.3 gives 0.3.
            AudioPlayback.BezierInterpolateHelper.SetB(0.0, 0.0);
            AudioPlayback.BezierInterpolateHelper.SetC(1.0, 1.0);
        }
        else if (AudioPlayback.InterpolationTypes.EaseInW == interpolateType)
        {
            // By = 0 makes the curve leave (0,0) with zero slope, so the rate starts slowly. The
            // next pair moves Bx out to 0.6 and Cy down to 0.4.
            AudioPlayback.BezierInterpolateHelper.SetB(0.35, 0.0);
            AudioPlayback.BezierInterpolateHelper.SetC(1.0, 0.65);
        }
        else if (AudioPlayback.InterpolationTypes.EaseInS == interpolateType)
        {
            AudioPlayback.BezierInterpolateHelper.SetB(0.6, 0.0);
            AudioPlayback.BezierInterpolateHelper.SetC(1.0, 0.4);
        }
        else if (AudioPlayback.InterpolationTypes.EaseOutW == interpolateType)
        {
            // Mirrors the ease-in sets: Cy = 1 makes the curve arrive at (1,1) with zero slope, so
            // the rate ends slowly.
            AudioPlayback.BezierInterpolateHelper.SetB(0.0, 0.35);
            AudioPlayback.BezierInterpolateHelper.SetC(0.65, 1.0);
        }
        else if (AudioPlayback.InterpolationTypes.EaseOutS == interpolateType)
        {
            AudioPlayback.BezierInterpolateHelper.SetB(0.0, 0.6);
            AudioPlayback.BezierInterpolateHelper.SetC(0.4, 1.0);
        }
        else if (AudioPlayback.InterpolationTypes.EaseInEaseOutW == interpolateType)
        {
            // By = 0 and Cy = 1 flatten both ends of the curve.
            AudioPlayback.BezierInterpolateHelper.SetB(0.35, 0.0);
            AudioPlayback.BezierInterpolateHelper.SetC(0.65, 1.0);
        }
        else if (AudioPlayback.InterpolationTypes.EaseInEaseOutS == interpolateType)
        {
            // These points are symmetric about the centre: progress 0.5 gives exactly 0.5, as
            // traced in solveT.
            AudioPlayback.BezierInterpolateHelper.SetB(0.8, 0.0);
            AudioPlayback.BezierInterpolateHelper.SetC(0.2, 1.0);
        }

        // Evaluates with the points just set above, or with the previous call's points for an
        // unmatched type.
        return AudioPlayback.BezierInterpolateHelper.GetInterpolationRate(keyFrameProgress);
    }
}

namespace AudioPlayback
{
    /// <summary>
    /// Orders keyframes by Time alone and places null before any keyframe. Two keyframes at the
    /// same time compare equal, so their order after a sort depends on the sort algorithm.
    /// </summary>
    public class ParamKeyframeComparer<Type> : IComparer<IParamKeyframe<Type>>
    {
        public virtual int Compare(IParamKeyframe<Type> x, IParamKeyframe<Type> y)
        {
            if (x == null)
            {
                // Two nulls are equal; a null on the left sorts first.
                if (y == null) return 0;
                return -1;
            }
            if (y == null) return 1;
            if (x.Time < y.Time)
            {
                return -1;
            }
            return x.Time > y.Time ? 1 : 0;
        }
    }

    /// <summary> パラメータ用、線形キーフレーム double型 </summary>
    public struct LinearDoubleKeyframe : IParamKeyframe<double>
    {
        /// <summary>
        /// Blends linearly: rate 0 returns the base and rate 1 returns this keyframe's value. For
        /// example, base 10, value 20 and rate 0.25 give 20*0.25 + 0.75*10 = 12.5. The rate is not
        /// clamped, so values outside [0, 1] extrapolate.
        /// </summary>
        public double InterpolateValue(double @base, double rate)
        {
            return this.m_Value * rate + (1.0 - rate) * @base;
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public double Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                // Always reports Linear, and the setter discards its input, so a type set from
                // outside never changes this struct's behaviour.
                return InterpolationTypes.Linear;
            }

            set
            {
                // 効果なし
            }
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            // The struct is boxed as it is returned, so the caller gets its own copy of all three
            // fields.
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            // Writes one element with Time, Value and Role attributes. The number strings use the
            // current culture, which the Parse calls in load also use.
            writer.beginNode("LinearDoubleKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                writer.writeAttribute("Value", this.m_Value.ToString());
            }
            {
                // Role is written as its integer value, so load can cast it back; the enum's
                // numeric values, not its names, must stay stable.
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "LinearDoubleKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                // Attributes are read from the element the reader is on, and the reader is not
                // moved. The position check above only stops a debug build; otherwise reading goes
                // on from whatever node the reader holds.
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    // A missing attribute leaves the field unchanged, which for a new default
                    // struct means 0. Text that is not a number makes Parse throw.
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    this.m_Value = Double.Parse(tmp);
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    // The cast accepts any int, including numbers with no named KeyframeRoleID
                    // member.
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
        }

        /// <summary> キーフレーム情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private double m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、ベジェ曲線キーフレーム double型 </summary>
    public struct BezierDoubleKeyframe : IParamKeyframe<double>
    {
        public double InterpolateValue(double @base, double rate)
        {
            // General is rewritten to EaseInW in the stored field before easing, because
            // ApplyEasing sets no control points for General. The same rewrite happens in save and
            // in the getter, so all three see the same type.
            if (this.m_InterpolationType == InterpolationTypes.General)
            {
                this.m_InterpolationType = InterpolationTypes.EaseInW;
            }
            InterpolationTypes type = this.m_InterpolationType;
            // The eased rate replaces the raw rate in the same linear blend that
            // LinearDoubleKeyframe uses. With EaseInEaseOutS, for example, a rate of 0.5 stays
            // 0.5.
            double interpolationRate = global::EasingFunctions.ApplyEasing(type, rate);
            return this.m_Value * interpolationRate + (1.0 - interpolationRate) * @base;
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            // Boxing on return gives the caller an independent copy, including the interpolation
            // type.
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            // Writes the same attributes as LinearDoubleKeyframe plus InterpolationType.
            writer.beginNode("BezierDoubleKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                writer.writeAttribute("Value", this.m_Value.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }
            {
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                // The type is written as the enum member name, not its number. Load parses it with
                // Enum.Parse, so a name that no longer exists in the enum makes load throw.
                writer.writeAttribute("InterpolationType", m_InterpolationType.ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "BezierDoubleKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    this.m_Value = Double.Parse(tmp);
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
            // 補間 (save は列挙名で書く)
            {
                string tmp = reader.GetAttribute("InterpolationType");
                if (tmp != null)
                {
                    // Enum.Parse here is case-sensitive and throws on an unknown name. If the
                    // attribute is missing, the type keeps its current value, which is the enum's
                    // zero value for a default struct.
                    this.m_InterpolationType = (InterpolationTypes)Enum.Parse(typeof(InterpolationTypes), tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public double Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                // The getter also stores the substitution, so reading the property on a General
                // keyframe changes its field to EaseInW.
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                return this.m_InterpolationType;
            }

            set
            {
                this.m_InterpolationType = value;
            }
        }
        /// <summary> 補間情報 </summary>
        private InterpolationTypes m_InterpolationType;
        /// <summary> キーフレーム情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private double m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、線形キーフレーム Vector2型 </summary>
    public struct LinearVector2Keyframe : IParamKeyframe<Vector2>
    {
        /// <summary>
        /// Blends each component in double and narrows the result to float. For example, base (0,
        /// 10), value (4, 20) and rate 0.5 give (2, 15).
        /// </summary>
        public Vector2 InterpolateValue(Vector2 @base, double rate)
        {
            double num = 1.0 - rate;
            float x = (float)((@base.x * num) + (this.m_Value.x * rate));
            float y = (float)((@base.y * num) + (this.m_Value.y * rate));
            return new Vector2(x, y);
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public Vector2 Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            // As with the other linear keyframes, the type is fixed at Linear and setting it does
            // nothing.
            get
            {
                return InterpolationTypes.Linear;
            }

            set
            {
                // 効果なし
            }
        }

        /// <summary> 深いコピー(値のベクトルも複製する) </summary>
        public object deepCopy()
        {
            // Copies the struct first, then replaces the vector with the result of the vector's
            // own deepCopy. When the vector is null, the copy keeps null.
            LinearVector2Keyframe copy = this;
            if (this.m_Value != null)
            {
                copy.m_Value = (Vector2)this.m_Value.deepCopy();
            }
            return copy;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            // Stores the vector as separate X and Y attributes rather than one Value attribute.
            // Load reads them back under the same names.
            writer.beginNode("LinearVector2Keyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                writer.writeAttribute("X", this.m_Value.x.ToString());
                writer.writeAttribute("Y", this.m_Value.y.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "LinearVector2Keyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                // A missing X or Y becomes 0, and a new Vector2 always replaces the stored one.
                // Other attributes, by contrast, keep their old value when missing.
                float x = 0.0f;
                {
                    string tmp = reader.GetAttribute("X");
                    if (tmp != null)
                    {
                        x = Single.Parse(tmp);
                    }
                }
                float y = 0.0f;
                {
                    string tmp = reader.GetAttribute("Y");
                    if (tmp != null)
                    {
                        y = Single.Parse(tmp);
                    }
                }

                this.m_Value = new Vector2(x, y);
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private Vector2 m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、ベジェ曲線キーフレーム Vector2型 </summary>
    public struct BezierVector2Keyframe : IParamKeyframe<Vector2>
    {
        /// <summary>
        /// The stored General type becomes EaseInW first, as in the other Bezier keyframes.
        /// </summary>
        public Vector2 InterpolateValue(Vector2 @base, double rate)
        {
            if (this.m_InterpolationType == InterpolationTypes.General)
            {
                this.m_InterpolationType = InterpolationTypes.EaseInW;
            }
            // The eased rate overwrites the parameter and is then used exactly as in
            // LinearVector2Keyframe.
            rate = global::EasingFunctions.ApplyEasing(this.m_InterpolationType, rate);
            double num = 1.0 - rate;
            float x = (float)((@base.x * num) + (this.m_Value.x * rate));
            float y = (float)((@base.y * num) + (this.m_Value.y * rate));
            return new Vector2(x, y);
        }

        /// <summary> 深いコピー(値のベクトルも複製する) </summary>
        public object deepCopy()
        {
            // Same vector duplication as LinearVector2Keyframe.deepCopy; the interpolation type is
            // carried by the struct copy.
            BezierVector2Keyframe copy = this;
            if (this.m_Value != null)
            {
                copy.m_Value = (Vector2)this.m_Value.deepCopy();
            }
            return copy;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            writer.beginNode("BezierVector2Keyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                writer.writeAttribute("X", this.m_Value.x.ToString());
                writer.writeAttribute("Y", this.m_Value.y.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }
            {
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                // The enum name is written here and parsed back by Enum.Parse in load.
                writer.writeAttribute("InterpolationType", m_InterpolationType.ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "BezierVector2Keyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                float x = 0.0f;
                {
                    string tmp = reader.GetAttribute("X");
                    if (tmp != null)
                    {
                        x = Single.Parse(tmp);
                    }
                }
                float y = 0.0f;
                {
                    string tmp = reader.GetAttribute("Y");
                    if (tmp != null)
                    {
                        y = Single.Parse(tmp);
                    }
                }

                // Missing X or Y also reads as 0 here, and the vector is always replaced.
                this.m_Value = new Vector2(x, y);
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
            // 補間 (save は列挙名で書く)
            {
                string tmp = reader.GetAttribute("InterpolationType");
                if (tmp != null)
                {
                    this.m_InterpolationType = (InterpolationTypes)Enum.Parse(typeof(InterpolationTypes), tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public Vector2 Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                return this.m_InterpolationType;
            }

            set
            {
                this.m_InterpolationType = value;
            }
        }
        /// <summary> 補間情報 </summary>
        InterpolationTypes m_InterpolationType;
        /// <summary> キーフレーム情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private Vector2 m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、線形キーフレーム String型 </summary>
    public struct StringKeyframe : IParamKeyframe<string>
    {
        /// <summary>
        /// Steps instead of blending: the base string is kept until rate reaches 1.0, and then this
        /// keyframe's string takes over. A rate of 0.99, for example, still yields the base.
        /// </summary>
        public string InterpolateValue(string @base, double rate)
        {
            if (rate < 1.0)
            {
                return @base;
            }
            return this.m_Value;
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public string Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                return InterpolationTypes.Linear;
            }

            set
            {
                // 効果なし
            }
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            writer.beginNode("StringKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                // The string is written without conversion and read back in load as the raw
                // attribute text.
                writer.writeAttribute("Value", this.m_Value);
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "StringKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    // A missing attribute keeps the current string, which is null for a default
                    // struct.
                    this.m_Value = tmp;
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private string m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、線形キーフレーム Color型 </summary>
    public struct LinearColorKeyframe : IParamKeyframe<Color>
    {
        /// <summary>
        /// Blends A, R, G and B separately. Each channel's double result is truncated by the byte
        /// cast; for example, R going from 0 toward 255 at rate 0.5 gives 127.5 and then 127.
        /// </summary>
        public Color InterpolateValue(Color @base, double rate)
        {
            Color result;
            double inverse_rate = 1.0 - rate;
            // Starts from an empty Color and fills all four channels below, so nothing from the
            // default value remains.
            result = new Color();
            {
                Color value = this.m_Value;
                result.A = (byte)(((byte)((value.A) * rate + @base.A * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.R = (byte)(((byte)((value.R) * rate + @base.R * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.G = (byte)(((byte)((value.G) * rate + @base.G * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.B = (byte)(((byte)((value.B) * rate + @base.B * inverse_rate)));
            }
            return result;
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public Color Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                return InterpolationTypes.Linear;
            }

            set
            {
                // 効果なし
            }
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            writer.beginNode("LinearColorKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                // Color.ToString yields a text form that ColorConverter.ConvertFromString parses
                // back in load.
                writer.writeAttribute("Value", this.m_Value.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "LinearColorKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    // ConvertFromString returns object, hence the cast. It throws on text it
                    // cannot read as a color.
                    Color color = (Color)ColorConverter.ConvertFromString(tmp);
                    this.m_Value = color;
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
        }

        /// <summary> キーフレーム情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private Color m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、ベジェ曲線キーフレーム Color型 </summary>
    public struct BezierColorKeyframe : IParamKeyframe<Color>
    {
        /// <summary>
        /// Applies the same General-to-EaseInW rewrite as the other Bezier keyframes, then the
        /// per-channel blend of LinearColorKeyframe with the eased rate.
        /// </summary>
        public Color InterpolateValue(Color @base, double rate)
        {
            if (this.m_InterpolationType == InterpolationTypes.General)
            {
                this.m_InterpolationType = InterpolationTypes.EaseInW;
            }
            InterpolationTypes type = this.m_InterpolationType;
            double interpolationRate = global::EasingFunctions.ApplyEasing(type, rate);

            Color result;
            double inverse_rate = 1.0 - interpolationRate;
            result = new Color();
            {
                Color value = this.m_Value;
                // The truncation to byte works as in LinearColorKeyframe, only with the eased rate
                // in place of the raw one.
                result.A = (byte)(((byte)((value.A) * interpolationRate + @base.A * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.R = (byte)(((byte)((value.R) * interpolationRate + @base.R * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.G = (byte)(((byte)((value.G) * interpolationRate + @base.G * inverse_rate)));
            }
            {
                Color value = this.m_Value;
                result.B = (byte)(((byte)((value.B) * interpolationRate + @base.B * inverse_rate)));
            }
            return result;
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            writer.beginNode("BezierColorKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                writer.writeAttribute("Value", this.m_Value.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }
            {
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                // The name written here must match an InterpolationTypes member for load's
                // Enum.Parse.
                writer.writeAttribute("InterpolationType", m_InterpolationType.ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "BezierColorKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    Color color = (Color)ColorConverter.ConvertFromString(tmp);
                    this.m_Value = color;
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
            // 補間 (save は列挙名で書く)
            {
                string tmp = reader.GetAttribute("InterpolationType");
                if (tmp != null)
                {
                    // This follows the same rules as the other Bezier loads: the parse is
                    // case-sensitive, an unknown name throws, and a missing attribute keeps the
                    // current type.
                    this.m_InterpolationType = (InterpolationTypes)Enum.Parse(typeof(InterpolationTypes), tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public Color Value
        {
            get
            {
                return this.m_Value;
            }

            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                if (this.m_InterpolationType == InterpolationTypes.General)
                {
                    this.m_InterpolationType = InterpolationTypes.EaseInW;
                }
                return this.m_InterpolationType;
            }

            set
            {
                this.m_InterpolationType = value;
            }
        }
        /// <summary> 補間情報 </summary>
        private InterpolationTypes m_InterpolationType;
        /// <summary> キーフレーム情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private Color m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary> パラメータ用、線形キーフレーム Bool型 </summary>
    public struct BoolKeyframe : IParamKeyframe<Boolean>
    {
        /// <summary>
        /// MarshalAs U1 makes interop callers see the bool as one byte; managed calls are
        /// unaffected. Like the string keyframe, the value switches only when rate reaches 1.0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InterpolateValue([MarshalAs(UnmanagedType.U1)] bool @base, double rate)
        {
            if (rate < 1.0)
            {
                return @base;
            }
            return this.m_Value;
        }

        /// <summary> 時間情報 </summary>
        public long Time
        {
            get
            {
                return this.m_Time;
            }

            set
            {
                this.m_Time = value;
            }
        }

        /// <summary> 値情報 </summary>
        public bool Value
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_Value;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_Value = value;
            }
        }

        /// <summary> ロールID </summary>
        public KeyframeRoleID RoleID
        {
            get
            {
                return this.m_RoleID;
            }

            set
            {
                this.m_RoleID = value;
            }
        }

        /// <summary> 補間情報 </summary>
        public InterpolationTypes InterpolationType
        {
            get
            {
                return InterpolationTypes.Linear;
            }

            set
            {
                // 効果なし
            }
        }

        /// <summary> 深いコピー </summary>
        public object deepCopy()
        {
            return this;
        }

        /// <summary>
        /// キーフレームのシリアライズ
        /// </summary>
        /// <param name="writer">プロジェクトをシリアライズして保存するライター</param>
        public void save(ProjectWriter writer)
        {
            writer.beginNode("BoolKeyframe");

            {
                writer.writeAttribute("Time", this.m_Time.ToString());
            }
            {
                // bool.ToString gives True or False, and Boolean.Parse accepts those in load.
                writer.writeAttribute("Value", this.m_Value.ToString());
            }
            {
                writer.writeAttribute("Role", ((Int32)this.m_RoleID).ToString());
            }

            writer.endNode();
        }

        /// <summary>
        /// キーフレームのデシリアライズ
        /// </summary>
        /// <param name="XmlReader">プロジェクトのNode読み込み位置</param>
        public void load(XmlReader reader)
        {
            // Ｎｏｄｅの位置にいない場合
            if (reader.Name != "BoolKeyframe" ||
                reader.NodeType != XmlNodeType.Element)
            {
                // プロジェクトの更新時にバグを検出する
                Debug.Assert(false);
            }

            // 値を読み込む
            // Ｔｉｍｅ
            {
                string tmp = reader.GetAttribute("Time");
                if (tmp != null)
                {
                    this.m_Time = Int64.Parse(tmp);
                }
            }
            // Ｖａｌｕｅ
            {
                string tmp = reader.GetAttribute("Value");
                if (tmp != null)
                {
                    // Text other than a true or false word makes Boolean.Parse throw.
                    this.m_Value = Boolean.Parse(tmp);
                }
            }
            // Ｒｏｌｅ
            {
                string tmp = reader.GetAttribute("Role");
                if (tmp != null)
                {
                    this.m_RoleID = (KeyframeRoleID)int.Parse(tmp);
                }
            }
        }

        /// <summary> 時間情報 </summary>
        private long m_Time;
        /// <summary> 値情報 </summary>
        private bool m_Value;
        /// <summary> ロールID </summary>
        private KeyframeRoleID m_RoleID;
    }

    /// <summary>
    /// 書き込み単位。キーフレームのPickオブジェクトを有効にするのに必要。
    /// 入力行をストローク（１本の線）として扱う
    /// </summary>
    public class GUIDStroke : System.Windows.Ink.Stroke
    {
        /// <summary>
        /// Identifier carried with the stroke. Clone keeps it, while the collection constructor
        /// that takes a StrokeCollection gives each new stroke a fresh one.
        /// </summary>
        public Guid Guid;

        public GUIDStroke(System.Windows.Input.StylusPointCollection stylusPoints)
            : base(stylusPoints)
        {
        }

        /// <summary>
        /// Clones the points and drawing attributes, so edits to the copy do not touch this stroke.
        /// The Guid is kept, so both strokes carry the same identifier.
        /// </summary>
        public GUIDStroke Clone()
        {
            // 深いコピー
            GUIDStroke rep = new GUIDStroke(this.StylusPoints.Clone());
            rep.DrawingAttributes = this.DrawingAttributes.Clone();

            rep.Guid = this.Guid;

            return rep;
        }

        /// <summary>
        /// Returns this same object typed as a plain Stroke, not a copy.
        /// </summary>
        public System.Windows.Ink.Stroke ConvertToStroke()
        {
            return this;
        }
    }

    /// <summary>
    /// ストロークの集合
    /// </summary>
    [DefaultMember("Item")]
    public class GUIDStrokeCollection : System.Collections.ObjectModel.Collection<GUIDStroke>
    {
        public GUIDStrokeCollection(GUIDStroke guid_stroke)
        {
            // The given stroke is stored as is, not cloned.
            Add(guid_stroke);
        }

        // GUIDStrokeに変換して使う
        public GUIDStrokeCollection(System.Windows.Ink.StrokeCollection strokes)
        {
            // Each incoming stroke is rebuilt from its stylus points alone, so its drawing
            // attributes are not carried over. Each rebuilt stroke gets a new Guid, so converting
            // the same strokes twice gives different Guids.
            foreach (System.Windows.Ink.Stroke stroke in strokes)
            {
                GUIDStroke src = new GUIDStroke(stroke.StylusPoints);
                src.Guid = System.Guid.NewGuid();
                Add(src);
            }
        }

        public GUIDStrokeCollection()
        {
        }

        /// <summary>
        /// Clones every stroke, so the new collection shares no stroke objects with this one. Each
        /// clone keeps its Guid.
        /// </summary>
        public GUIDStrokeCollection Clone()
        {
            GUIDStrokeCollection rep = new GUIDStrokeCollection();
            foreach (GUIDStroke src in this)
            {
                rep.Add(src.Clone());
            }
            return rep;
        }

        /// <summary>
        /// Appends the other collection's stroke objects themselves, not clones, so both
        /// collections then hold the same strokes.
        /// </summary>
        public void Add(GUIDStrokeCollection target)
        {
            foreach (GUIDStroke stroke in target)
            {
                this.Add(stroke);
            }
        }

        /// <summary>
        /// Builds a StrokeCollection holding the same stroke objects as this collection, because
        /// ConvertToStroke returns the stroke itself. Changes made to those strokes show up through
        /// both collections.
        /// </summary>
        public System.Windows.Ink.StrokeCollection ConvertToStrokeCollection()
        {
            System.Windows.Ink.StrokeCollection rep = new System.Windows.Ink.StrokeCollection();

            foreach (GUIDStroke src in this)
            {
                System.Windows.Ink.Stroke stroke = src.ConvertToStroke();
                if (stroke != null)
                {
                    rep.Add(stroke);
                }
            }

            return rep;
        }
    }
}
