using System.ComponentModel;
using System.Windows.Forms;

namespace Brabefen.UI.WinForms.Components
{
    /// <summary>
    /// An image list a designer fills from its resources (ImageStream, then a key per image); without the resources it stays
    /// empty and the keys of images it lacks are ignored.
    /// </summary>
    public class DesignerImageList : Component
    {
        private readonly ImageList m_list = new ImageList();

        public DesignerImageList()
        {
            Images = new ImageKeys(m_list);
        }

        public ImageList ImageList
        {
            get { return m_list; }
        }

        public ImageListStreamer ImageStream
        {
            get { return m_list.Images.Count == 0 ? null : m_list.ImageStream; }
            set
            {
                if (value != null)
                    m_list.ImageStream = value;
            }
        }

        public ImageKeys Images { get; private set; }

        public class ImageKeys
        {
            private readonly ImageList m_list;

            internal ImageKeys(ImageList list)
            {
                m_list = list;
            }

            public int Count
            {
                get { return m_list.Images.Count; }
            }

            public void SetKeyName(int index, string name)
            {
                if (index < m_list.Images.Count)
                    m_list.Images.SetKeyName(index, name);
            }
        }
    }
}
