// Stands in for the editing side of Aspose.Slides used by the redaction commands: masters and layout slides,
// portions (text runs) with settable text, document properties and Presentation.Save (Export.SaveFormat). The
// presentation is kept open for editing in the Open XML SDK and written back as .pptx or .ppsx.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;

namespace Aspose.Slides
{
    public partial interface ISlide { IShapeCollection Shapes { get; } }
    public partial interface IAutoShape { ITextFrame TextFrame { get; } }
    public partial interface IParagraph { IPortionCollection Portions { get; } }
    public interface ITextFrame { IParagraphCollection Paragraphs { get; } }
    public interface IPortion { string Text { get; set; } }
    public interface IPortionCollection : IEnumerable<IPortion> { }
    public interface IRow : IEnumerable { }
    public interface ICell { ITextFrame TextFrame { get; } }
    public interface ILayoutSlide { IShapeCollection Shapes { get; } }
    public interface IMasterSlide { IShapeCollection Shapes { get; } IEnumerable<ILayoutSlide> LayoutSlides { get; } }

    public partial class Presentation
    {
        private readonly PresentationDocument _document;

        public IEnumerable<IMasterSlide> Masters => _document.PresentationPart.SlideMasterParts.Select(m => (IMasterSlide)new MasterSlide(m)).ToList();

        public DocumentProperties DocumentProperties => new DocumentProperties(_document.PackageProperties);

        public void Save(Stream stream, Export.SaveFormat format)
        {
            if (format == Export.SaveFormat.Ppsx) _document.ChangeDocumentType(PresentationDocumentType.Slideshow);
            else if (format != Export.SaveFormat.Pptx) throw new NotSupportedException($"This stand-in writes no {format} presentations.");
            using (_document.Clone(stream)) { }
        }
    }

    public class MasterSlide : IMasterSlide
    {
        internal MasterSlide(SlideMasterPart part)
        {
            Shapes = new ShapeCollection(part.SlideMaster.CommonSlideData?.ShapeTree);
            LayoutSlides = part.SlideLayoutParts.Select(l => (ILayoutSlide)new LayoutSlide(l)).ToList();
        }
        public IShapeCollection Shapes { get; }
        public IEnumerable<ILayoutSlide> LayoutSlides { get; }
    }

    public class LayoutSlide : ILayoutSlide
    {
        internal LayoutSlide(SlideLayoutPart part) { Shapes = new ShapeCollection(part.SlideLayout.CommonSlideData?.ShapeTree); }
        public IShapeCollection Shapes { get; }
    }

    public class DocumentProperties
    {
        private readonly System.IO.Packaging.PackageProperties _properties;
        internal DocumentProperties(System.IO.Packaging.PackageProperties properties) { _properties = properties; }
        public string Title { get => _properties.Title; set => _properties.Title = value; }
        public string Author { get => _properties.Creator; set => _properties.Creator = value; }
        public string LastSavedBy { get => _properties.LastModifiedBy; set => _properties.LastModifiedBy = value; }
        public string Subject { get => _properties.Subject; set => _properties.Subject = value; }
        public string Comments { get => _properties.Description; set => _properties.Description = value; }
    }

    public partial class AutoShape
    {
        ITextFrame IAutoShape.TextFrame => TextFrame;
    }

    public partial class TextFrame : ITextFrame { }

    public partial class Cell : ICell
    {
        ITextFrame ICell.TextFrame => TextFrame;
    }

    public partial class Paragraph
    {
        public IPortionCollection Portions { get; internal set; } = new PortionCollection(new List<IPortion>());
    }

    public class Portion : IPortion
    {
        private readonly A.Run _run;
        internal Portion(A.Run run) { _run = run; }

        internal static IPortionCollection Of(OpenXmlElement paragraph) => new PortionCollection(paragraph.Elements<A.Run>().Select(r => (IPortion)new Portion(r)).ToList());

        public string Text
        {
            get => _run.Text?.Text;
            set
            {
                if (_run.Text == null) _run.Text = new A.Text();
                _run.Text.Text = value;
            }
        }
    }

    public class PortionCollection : IPortionCollection
    {
        private readonly List<IPortion> _portions;
        internal PortionCollection(List<IPortion> portions) { _portions = portions; }
        public IEnumerator<IPortion> GetEnumerator() => _portions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Ppt, Pptx, Ppsx }
}
