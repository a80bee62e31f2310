    /// <summary>
    /// Performs one graph save under the graph's lock: Save tries graph.tryEnter(100) and only when
    /// it succeeds calls saveImpl with the stored writer and option, calling exit in a finally even
    /// if saveImpl throws. IsCompleted turns true once the lock was obtained, so after a false
    /// result Save may be called again; once it is true, the assert forbids another call.
    /// </summary>
    sealed class GraphSaver
    {
        readonly AudioPlayback.Graph graph;

        readonly AudioPlayback.ProjectWriter writer;

        readonly bool saveOption;

        bool done;

        internal GraphSaver(AudioPlayback.Graph graph, AudioPlayback.ProjectWriter writer, bool saveOption)
        {
            this.graph = graph;
            this.writer = writer;
            this.saveOption = saveOption;
            this.done = false;
        }

        internal void Save()
        {
            AudioPlayback.Debug.Assert(!this.done);
            bool entered = this.graph.tryEnter(100);
            this.done = entered;
            if (entered)
            {
                try
                {
                    this.graph.saveImpl(this.writer, this.saveOption);
                }
                finally
                {
                    this.graph.exit();
                }
            }
        }

        internal bool IsCompleted
        {
            get
            {
                return this.done;
            }
        }
    }
