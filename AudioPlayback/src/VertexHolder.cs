/*
 * Owns one vertex and disposes it when the holder is disposed. Dispose4 checks only for null and
 * does not clear the field, so GetVertex still returns the disposed vertex and a second Dispose
 * disposes it again.
 */
using System;

    class VertexHolder : IDisposable
    {

        private AudioPlayback.Vertex vertex;

        public VertexHolder(AudioPlayback.Vertex vertex)
        {
            this.vertex = vertex;
        }

        public AudioPlayback.Vertex GetVertex()
        {
            return this.vertex;
        }

        private void ReleaseVertex()
        {
            IDisposable disposable = this.vertex;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        private bool HasVertex()
        {
            return this.vertex != null;
        }

        /// <summary>
        /// A null vertex is skipped, so a holder built with null disposes nothing.
        /// </summary>
        protected virtual void Dispose4(bool disposing)
        {
            if (disposing)
            {
                IDisposable disposable = this.vertex;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose4(true);
            GC.SuppressFinalize(this);
        }
    }
