// Stand-in du paquet AWSSDK.Rekognition (non servi ici) : seulement les classes du modele
// qu'utilisent MainWindow et AmazonRekognitionClient. Les listes commencent vides.
using System.Collections.Generic;
using System.IO;

namespace Amazon.Rekognition.Model
{
    public class Image
    {
        public MemoryStream Bytes { get; set; }
    }

    public class DetectLabelsRequest
    {
        public Image Image { get; set; }
        public int MaxLabels { get; set; }
        public float MinConfidence { get; set; }
    }

    public class DetectLabelsResponse
    {
        public List<Label> Labels { get; set; } = new List<Label>();
    }

    /// <summary>
    /// Unlike the SDK's Label, this one has no Confidence property.
    /// </summary>
    public class Label
    {
        public string Name { get; set; }
        public List<Instance> Instances { get; set; } = new List<Instance>();
        public List<Parent> Parents { get; set; } = new List<Parent>();
    }

    public class Instance
    {
        public BoundingBox BoundingBox { get; set; }
    }

    //position et taille en fractions de la largeur et de la hauteur de l'image
    public class BoundingBox
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class Parent
    {
        public string Name { get; set; }
    }
}
