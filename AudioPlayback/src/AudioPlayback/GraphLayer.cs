/*
 * Maps graph time onto the timeline of one source element and holds edits to that element's start,
 * in and out points until the next time step. The setters record pending values under the shared
 * seek lock. The view properties report the pending value if there is one, else the applied value,
 * and onTimeStep commits pending values to the source and raises forceSeek.
 * ControlInstanceResource creates drawing resources (a CycleTarget and two rectangle vertices)
 * while the source is in its play time and frees them otherwise. Dispose also releases the layer's
 * LayersAudioBuffer.
 */
using System;

using System.Threading;

namespace AudioPlayback
{
	public class GraphLayer : IDisposable
	{
		/// <summary>
		/// Applied start point in graph time. Layer time is graph time minus this value, plus the
		/// source's InPoint.
		/// </summary>
		protected long bsStartPoint;
		protected bool startPointChanged;
		/// <summary>
		/// Each pending value goes with a flag. After onTimeStep consumes the values, they go back
		/// to long.MaxValue.
		/// </summary>
		protected long startPointChangedValue = long.MaxValue;
		protected bool inPointChanged;
		protected long inPointChangedValue = long.MaxValue;
		protected bool outPointChanged;
		protected long outPointChangedValue  = long.MaxValue;

		/// <summary>
		/// The constructor receives this lock and deepCopy passes it on, so copies serialize their
		/// edits on the same object.
		/// </summary>
		public object seekLockObject;

		bool resourceCreated;
		protected bool isResourceCreated
		{
			get { return resourceCreated; }
			set { resourceCreated = value; }
		}
		protected void createResource()
		{
			// Allocation happens only when the source has a visual and the layer is outside a
			// simple graph, but the flag is set in every case. Repeated calls therefore do nothing
			// until clearResource runs. A MixElement supplies its preview pixel size for the
			// target, while the vertices use the source's Width and Height.
			if (!isResourceCreated)
			{
				if (m_source.hasVisual && !isInSimpleGraph)
				{
					int width = m_source.pixelWidth;
					int height = m_source.pixelHeight;
					MixElement m = m_source as MixElement;
					if (m != null)
					{
						width = m.previewPixelWidth;
						height = m.previewPixelHeight;
					}

					m_cycleTarget = new CycleTarget(width, height, m_source.Width, m_source.Height);
					vertex = Drawing.CreateRectVertex(1, m_source.Width, m_source.Height, false);
					vertexPointOffset = Drawing.CreateRectVertex(1, m_source.Width, m_source.Height, true);
				}
				isResourceCreated = true;
			}
		}
		protected void clearResource()
		{
			// Disposes each resource that exists and clears the flag, so the next createResource
			// builds the resources again.
			if (true == isResourceCreated)
			{
				if (m_cycleTarget != null)
				{
					m_cycleTarget.Dispose();
					m_cycleTarget = null;
				}
				if (vertex != null)
				{
					vertex.Dispose();
					vertex = null;
				}
				if (vertexPointOffset != null)
				{
					vertexPointOffset.Dispose();
					vertexPointOffset = null;
				}
				isResourceCreated = false;
			}
		}
		protected Vertex vertex;
		protected Vertex vertexPointOffset;
		SourceElement m_source;
		public SourceElement source
		{
			get
			{
				return m_source;
			}
			set
			{
				m_source = value;
			}
		}

		CycleTarget m_cycleTarget;
		public CycleTarget Target
		{
			get
			{
				return m_cycleTarget;
			}
			set
			{
				m_cycleTarget = value;
			}
		}

		public GraphLayer(object time_step_lockobject)
		{
			seekLockObject = time_step_lockobject;
		}
		~GraphLayer()
		{
			Dispose(false);
		}

		#region LayersAudioBuffer prop methods

		LayersAudioBuffer m_layersAudioBuffer;
		public LayersAudioBuffer layersAudioBuffer
		{
			set
			{
				m_layersAudioBuffer = value;
			}
			get
			{
				return m_layersAudioBuffer;
			}
		}
		#endregion

		public long StartPoint
		{
			get
			{
				return bsStartPoint;
			}
		}

		public void setStartPoint(long value)
		{
			Monitor.Enter(seekLockObject);
			// The flag is raised only when the value differs from the pending one. onTimeStep
			// resets the pending value to long.MaxValue, so any ordinary value set after a step
			// raises it.
			if (startPointChangedValue != value)
			{
				startPointChanged = true;
			}
			startPointChangedValue = value;
			Monitor.Exit(seekLockObject);
		}

		public void setInPoint(long value)
		{
			try
			{
				Monitor.Enter(seekLockObject);

				// The flag is set first, so viewInPoint below returns the new clamped value rather
				// than the source's InPoint.
				inPointChanged = true;

				// データの境界をチェックするが、範囲外にはできる
				if (m_source.IsBounded)
				{
					// For a bounded source, the value is clamped into StartTime..EndTime.
					if (value < m_source.StartTime)
					{
						inPointChangedValue = m_source.StartTime;
					}
					else if (value > m_source.EndTime)
					{
						inPointChangedValue = m_source.EndTime;
					}
					else
					{
						inPointChangedValue = value;
					}
				}
				else
				{
					inPointChangedValue = value;
				}

				// 最小点をチェックする
				long halfTime = m_source.OneFrameTime / 2;
				// Keeps the in point at least half a frame before the out point. Example: with
				// OneFrameTime 40, out 100 and a requested in of 90, 100 - 20 < 90, so the pending
				// in point becomes 80.
				if (viewOutPoint - halfTime < viewInPoint)
				{
					inPointChangedValue = viewOutPoint - (m_source.OneFrameTime / 2);
				}
			}
			finally
			{
				Monitor.Exit(seekLockObject);
			}
		}

		public void setOutPoint(long value)
		{
			try
			{
				Monitor.Enter(seekLockObject);

				outPointChanged = true;

				// データの境界をチェックするが、範囲外にはできる
				if (m_source.IsBounded)
				{
					if (value < m_source.StartTime)
					{
						outPointChangedValue = m_source.StartTime;
					}
					else if (value > m_source.EndTime)
					{
						outPointChangedValue = m_source.EndTime;
					}
					else
					{
						outPointChangedValue = value;
					}
				}
				else
				{
					outPointChangedValue = value;
				}

				// 最小点をチェックする
				long halfTime = m_source.OneFrameTime / 2;
				long bufferTime = viewInPoint + halfTime;
				if (viewOutPoint < bufferTime)
				{
					outPointChangedValue = viewInPoint + (m_source.OneFrameTime / 2);
				}
			}
			finally
			{
				Monitor.Exit(seekLockObject);
			}
		}

		public void setStartPointImidiate(long value)
		{
			// Writes the applied start point directly, with no lock and no pending value.
			bsStartPoint = value;
		}

		double dblPriority;

		public double Priority
		{
			set
			{
				dblPriority = value;
			}
			get
			{
				return dblPriority;
			}
		}

		public DrawSchedule graphToLayer(DrawSchedule schd)
		{
			// Returns a deep copy of the schedule with its time translated to layer time and
			// marked as not the root. The input schedule is not changed.
			DrawSchedule ret = (DrawSchedule)schd.deepCopy();
			long current_time = schd.renderTime;
			long start_point = bsStartPoint;
			SourceElement source = m_source;
			long renderTime = source.InPoint + (current_time - start_point);
			ret.renderTime = renderTime;
			ret.isRootElement = false;
			return ret;
		}
		public long graphToLayer(long graph_time)
		{
			long start_point = bsStartPoint;
			SourceElement source = m_source;
			// Example: InPoint 1000, start point 5000 and graph time 7000 give layer time 1000 +
			// 2000 = 3000.
			long layer_time = source.InPoint + (graph_time - start_point);
			return layer_time;
		}

		public bool isPlayTime(DrawSchedule graph_schd)
		{
			return m_source.isPlayTime(graphToLayer(graph_schd));
		}


		public bool forceSeek;
		public void onTimeStep()
		{
			// Commits whatever the setters staged. forceSeek is cleared first and raised when
			// anything is applied. If only one of in and out changed, the other keeps the source's
			// current value. All pending fields are reset afterwards, whether or not they were
			// set.
			forceSeek = false;
			if (startPointChanged == true)
			{
				bsStartPoint = startPointChangedValue;
				startPointChangedValue = long.MaxValue;
				startPointChanged = false;
                forceSeek = true;
			}
			if (inPointChanged == true &&
				outPointChanged == true)
			{
				m_source.setInOutPoint(inPointChangedValue, outPointChangedValue);
                forceSeek = true;
			}
			else if (inPointChanged == true)
			{
				SourceElement dest = m_source;
				m_source.setInOutPoint(inPointChangedValue, dest.OutPoint);
                forceSeek = true;
			}
			else if (outPointChanged == true)
			{
				SourceElement dest = m_source;
				m_source.setInOutPoint(dest.InPoint, outPointChangedValue);
                forceSeek = true;
			}
			outPointChangedValue = long.MaxValue;
			inPointChangedValue = long.MaxValue;
			inPointChanged = false;
			outPointChanged = false;

			// For a text source that is a Graph, its first input gets the same in and out points
			// as the source.
			if (m_source.isTextSource)
			{
                Graph graph = m_source as Graph;
                if (graph != null)
                {
                    if (0 < graph.GetInputCount())
                    {
                        SourceElement textSource = graph.GetInput(0);
                        SourceElement setSource = m_source;
                        textSource.setInOutPoint(setSource.InPoint, setSource.OutPoint);
                    }
                }
			}
		}
		public void ControlInstanceResource(DrawSchedule graph_schd, AudioSetting setting)
		{
			// Resources follow play time: they are created when the translated schedule falls in
			// the source's play time and freed otherwise. The source then manages its own
			// resources using the same layer time.
			if (m_source.isPlayTime(graphToLayer(graph_schd)))
			{
				createResource();
			}
			else
			{
				clearResource();
			}

			m_source.ControlInstanceResource(graphToLayer(graph_schd), setting);
		}
		public void ClearInstanceResource()
		{
			// Tolerates a null source before clearing this layer's own resources.
			SourceElement s = m_source;
			if (s != null)
			{
				s.ClearInstanceResource();
			}
			clearResource();
		}

		/// <summary>
		/// コピーメソッド
		/// </summary>
		/// <returns></returns>
		public object deepCopy()
		{
			// The copy shares the lock and carries a deep copy of the source, the start point and
			// the priority. Pending edits, drawing resources, the audio buffer and the
			// simple-graph flag are not carried over.
			GraphLayer ret = new GraphLayer(seekLockObject);
			ret.m_source = (SourceElement)m_source.deepCopy();
			ret.bsStartPoint = bsStartPoint;
			ret.dblPriority = dblPriority;
			return ret;
		}

		/// <summary>
		/// プロジェクトファイル中に現在のレイヤーの情報をセーブする
		/// </summary>
		/// <param name="writer"></param>
		public void save(ProjectWriter writer, bool is_simple_graph)
		{
			writer.beginNode("Layer");

			double priority;
			writer.writeAttribute("StartPoint", bsStartPoint.ToString());
			priority = dblPriority;
			writer.writeAttribute("Priority", priority.ToString());

			// The source is written inside the Layer node only for a simple graph.
			if (is_simple_graph)
			{
				m_source.save(writer);
			}
			writer.endNode();
		}

		public long viewStartPoint
		{
			get
			{
				// The view properties return a staged value while one is pending, otherwise the
				// applied value. Edits therefore show before the next time step.
				if (startPointChanged)
				{
					return startPointChangedValue;
				}
				return bsStartPoint;
			}
		}


		public long viewInPoint
		{
			get
			{
				if (inPointChanged)
				{
					return inPointChangedValue;
				}
				return m_source.InPoint;
			}
		}

		public long viewOutPoint
		{
			get
			{
				if (outPointChanged)
				{
					return outPointChangedValue;
				}
				return m_source.OutPoint;
			}
		}

		public long viewActualDuration
		{
			get
			{
				// The result equals viewOutPoint minus viewInPoint.
				long a = outPointChanged ? outPointChangedValue : m_source.OutPoint;
				long b = inPointChanged ? inPointChangedValue : m_source.InPoint;
				return a - b;
			}
		}

		bool isSimpleGraph;
		public bool isInSimpleGraph
		{
			get
			{
				return isSimpleGraph;
			}
			set
			{
				isSimpleGraph = value;
			}
		}

		/// <summary>
		/// このレイヤーの任意の頂点情報を返却する.
		/// </summary>
		/// <param Name="is_point_offset">取得させる頂点情報が頂点オフセット付きのものかどうか</param>
		public Vertex getVertex(bool is_point_offset)
		{
			return is_point_offset ? vertexPointOffset : vertex;
		}

		/// <summary>
		/// このレイヤーの描画リソースを作り直す
		/// </summary>
		public void remakeResource(int width, int height, int actual_width, int actual_height)
		{
			// Unlike createResource, this takes explicit sizes and always rebuilds, clearing
			// existing resources first. With no visual, or inside a simple graph, it leaves
			// everything as it is.
			if (m_source.hasVisual && !isSimpleGraph)
			{
				clearResource();
				this.m_cycleTarget = new CycleTarget(width, height, actual_width, actual_height);
				this.vertex = Drawing.CreateRectVertex(1, actual_width, actual_height, false);
				this.vertexPointOffset = Drawing.CreateRectVertex(1, actual_width, actual_height, true);
				isResourceCreated = true;
			}
		}

		/// <summary>
		/// Disposeの重複を防ぐため
		/// </summary>
		private bool disposed = false;
		/// <param name="disposeing"></param>
		protected virtual void Dispose(bool disposeing)
		{
			// Resources and the audio buffer are released only on the Dispose(true) path. The
			// finalizer path only marks the layer disposed.
			if (!this.disposed)
			{
				if (disposeing)
				{
					clearResource();

					if (m_layersAudioBuffer != null)
					{
						m_layersAudioBuffer.Dispose();
						m_layersAudioBuffer = null;
					}
				}
			}
			disposed = true;
		}

		/// <summary>
		/// クラスのデストラクション時に使用
		/// </summary>
		/// <participation>扱う全てのデータを消去する</participation>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
