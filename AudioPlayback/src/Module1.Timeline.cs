using System.Windows.Media.Imaging;

// Module1 members called by the timeline files (graph, sources, media info).
unsafe partial class Module1
{
	// EXIF orientation tag (274) of an image's metadata, or null where the image has none.
	internal static ushort? GetOrientation(BitmapMetadata metadata)
	{
		if (metadata == null)
		{
			return null;
		}
		string query;
		if (metadata.Format == "jpg")
		{
			query = "/app1/ifd/{ushort=274}";
		}
		else if (metadata.Format == "tiff")
		{
			query = "/ifd/{ushort=274}";
		}
		else
		{
			return null;
		}
		object value = metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
		if (value is ushort)
		{
			return (ushort)value;
		}
		return null;
	}
}
