/*
 * A named resolution with an orientation. Equality and hashing consider only width and height.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	[DataContract]
	public class VideoResolution
	{
		public VideoResolution(string name, int width, int height, VideoSourceOrientation orientation)
		{
			Name = name;
			Height = height;
			Width = width;
			Orientation = orientation;
		}

		[DataMember]
		public VideoSourceOrientation Orientation { get; private set; }

		[DataMember]
		public int Height { get; private set; }

		[DataMember]
		public string Name { get; private set; }

		[DataMember]
		public int Width { get; private set; }

		#region equality members

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// The runtime types must match exactly, so a subclass instance never equals a base
			// instance.
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((VideoResolution)obj);
		}

		protected bool Equals(VideoResolution other)
		{
			// Name and Orientation are ignored. For example, "720p" 1280x720 equals "HD" 1280x720.
			return Height == other.Height && Width == other.Width;
		}

		public override int GetHashCode()
		{
			// Uses the same two fields as Equals, so equal values hash alike.
			return (Height * 397) ^ Width;
		}

		public static bool operator ==(VideoResolution left, VideoResolution right)
		{
			// Static object.Equals treats two nulls as equal and one null as unequal, then calls
			// the override.
			return Equals(left, right);
		}

		public static bool operator !=(VideoResolution left, VideoResolution right)
		{
			return !Equals(left, right);
		}

		#endregion

		public override string ToString()
		{
			// Width comes first, for example "1280x720".
			return string.Format("{0}x{1}", Width, Height);
		}
	}
}
