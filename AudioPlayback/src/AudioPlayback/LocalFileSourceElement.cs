/*
 * Keeps the current source file open for reading with FileShare.Read, so other processes can read
 * it but cannot open it for writing while the element holds it. Assigning fileUri stores the path,
 * drops any earlier lock and opens a new one; releaseFileLock and Dispose close it, and calling
 * releaseFileLock twice does nothing the second time.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace AudioPlayback
{
    /// <summary>
    /// 仮想的なローカルファイルソースエレメント。
    /// 特に継承する必要はないが、fileUri等を自動でセットする機能がある。
    /// パスをnullにすると、ファイルロックを解除するので、読み取り不可状態になる。
    /// </summary>
    public abstract class LocalFileSourceElement : FileSourceElement
    {
        protected FileStream file_lock;

        /// <summary>
        /// このオブジェクトがアクセスを遮断しているファイルロックを
        /// 任意のタイミングで解除するメソッド。
        /// このオブジェクトが再エンコードなどをするために
        /// ファイルの再チェックをするタイミングなどに使用する。
        /// </summary>
        public void releaseFileLock()
        {
            if (null != file_lock)
            {
                file_lock.Close();
                file_lock = null;
            }
        }

        public override string fileUri
        {
            set
            {
                privateFileUri = value;
                // Closed first, so a failed open below leaves no lock rather than the previous
                // one.
                if (null != file_lock)
                {
                    file_lock.Close();
                    file_lock = null;
                }
                try
                {
                    // Any failure to open, including a null or missing path, is only printed and
                    // leaves file_lock null, while privateFileUri keeps the new value regardless.
                    file_lock = new FileStream(privateFileUri, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception e)
                {
                    Debug.Print("could not lock file\n" + e.ToString());
                }
            }
        }

        protected override void Dispose(bool fin)
        {
            try
            {
                if (fin)
                {
                    if (null != file_lock)
                    {
                        file_lock.Close();
                        file_lock = null;
                    }
                }
            }
            finally
            {
                // Runs in finally so the base dispose happens even if closing the stream throws.
                base.Dispose(fin);
            }
        }
    }
}
