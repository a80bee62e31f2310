/*
 * Writes a project as indented UTF-8 XML through a small element-and-attribute interface.
 * ProjectWriter holds the root path used for relative paths and declares the begin, attribute, end
 * and close calls. ProjectFileWriter opens the file and the root Project element in its
 * constructor, and its close ends that element and the document. Callers nest beginNode and
 * endNode pairs between the two, writing each element's attributes right after beginning it.
 */
using System;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    /// <summary>
    /// プロジェクトの書き出しに使うターゲットクラスの抽象
    /// </summary>
    public abstract class ProjectWriter
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only through RelativePathRoot.
        /// </summary>
        string relative_path_root;
        protected XmlTextWriter xmlWriter;

        /// <summary>
        /// プロジェクトに保存される絶対パスは、このプロパティと比較して削減して保存する
        /// これはそのためのルート絶対パス
        /// </summary>
        public string RelativePathRoot { get { return relative_path_root; } }

        /// <summary>
        /// Nodeの開始
        /// </summary>
        /// <param name="node_name">Nodeの名前</param>
        public abstract void beginNode(string node_name);
        /// <summary>
        /// 開始したNodeにパラメータを書き込む
        /// </summary>
        /// <param name="attribute_name">パラメータの名前</param>
        /// <param name="value">書き込まれるパラメータ</param>
        public abstract void writeAttribute(string attribute_name, string value);
        /// <summary>
        /// Nodeの終了
        /// </summary>
        public abstract void endNode();
        /// <summary>
        /// ファイルのクローズ
        /// </summary>
        public abstract void close();

        protected ProjectWriter(string relative_path_root)
        {
            this.relative_path_root = relative_path_root;
        }
    }

    /// <summary>
    /// プロジェクトを書き出す
    /// </summary>
    public class ProjectFileWriter : ProjectWriter, IDisposable
    {
        protected XmlTextWriter writer;

        /// <summary>
        /// プロジェクトの書き出しの初期化
        /// </summary>
        /// <param name="file_path">書き出すファイルのパス</param>
        /// <param name="id_str">エディタ、ランタイムを含めプロジェクトに対応しているエディタを識別するため使われる</param>
        public ProjectFileWriter(string file_path, string id_str, string relative_path_root)
            : base(relative_path_root)
        {
            // XmlTextWriter creates or overwrites the file at file_path. WriteStartDocument(true)
            // writes the XML declaration with standalone set to yes. The Project element opened
            // below stays open until close.
            writer = new XmlTextWriter(file_path, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument(true);
            beginNode("Project");
            writeAttribute("Version", "2.0.0");
            writeAttribute("Release", id_str);
        }

        /// <summary>
        /// ファイルのクローズ
        /// </summary>
        void Finalize()
        {
            close();
        }

        /// <summary>
        /// Nodeの開始
        /// </summary>
        /// <param name="node_name">Nodeの名前</param>
        public override void beginNode(string node_name)
        {
            // After close sets writer to null, each writing call does nothing instead of throwing.
            if (writer != null)
            {
                writer.WriteStartElement(node_name);
            }
        }
        /// <summary>
        /// 開始したNodeにパラメータを書き込む
        /// </summary>
        /// <param name="attribute_name">パラメータの名前</param>
        /// <param name="value">書き込まれるパラメータ</param>
        public override void writeAttribute(string attribute_name, string value)
        {
            if (writer != null)
            {
                // The attribute goes to the most recently begun element and must be written before
                // that element gets any child.
                writer.WriteAttributeString(attribute_name, value);
            }
        }
        /// <summary>
        /// Nodeの終了
        /// </summary>
        public override void endNode()
        {
            if (writer != null)
            {
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// ファイルのクローズ
        /// </summary>
        public override void close()
        {
            // Ends the innermost open element, which is Project only if the caller has ended all
            // its own nodes, then ends the document and closes the file. Nulling writer makes a
            // second close, including the one from Dispose, do nothing.
            if (writer != null)
            {
                endNode();
                writer.WriteEndDocument();
                writer.Close();
                writer = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                close();
            }
        }
        /// <summary>
        /// Runs close and tells the garbage collector not to finalize this object, since the file
        /// is already closed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
