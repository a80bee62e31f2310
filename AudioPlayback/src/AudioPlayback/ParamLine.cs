/*
 * Carries a line's stroke thickness and color as a parameter whose value is fixed at 0.0.
 * IsSameValue reports every pair as equal, and writing, reading and setValue have empty bodies. A
 * line therefore adds no element to the project, and only the thickness and color given to the
 * constructor describe it.
 */
using System;
using System.Xml;
using System.Windows.Media;

namespace AudioPlayback
{
	public class ParamLine : ParamBase<double>, IDisposable
	{
		// メンバ
		private double thickness;
		private Color color;

		public ParamLine(string name, string code, double thickness, Color color)
			: base(name, code, 0.0)
		{
			this.thickness = thickness;
			this.color = color;
		}

		public double lineStrokeThickness
		{
			get
			{
				return thickness;
			}
		}
		public Color lineColor
		{
			get
			{
				return this.color;
			}
		}

		public override bool IsSameValue(double a, double b)
		{
			return (true);
		}

		public override object deepCopy()
		{
			ParamLine param = MemberwiseClone() as ParamLine;
			CopyKeyframe(param, this);
			return param as object;
		}

		public override void WriteToProject(ProjectWriter writer)
		{
		}

		public override void ReadFromXml(XmlReader reader)
		{
		}

		public override void setValue(IParam a)
		{
		}

		#region IDisposable メンバ
		protected virtual void Dispose(Boolean disposing)
		{
		}

		/// <summary>
		/// リソースの解放(明示的に呼び出す廃棄用メソッド)
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
