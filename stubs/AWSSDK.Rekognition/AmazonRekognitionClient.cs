// Stand-in du paquet AWSSDK.Rekognition et du service Amazon Rekognition qu'il appelle :
// DetectLabels n'appelle pas AWS, il calcule sa reponse depuis les octets de l'image.
// Fond = couleur de la plus grande part du bord ; chaque region connexe bien differente du fond
// est un objet, range sous le nom de sa couleur ; le fond donne un concept sans objet.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Amazon.Rekognition.Model;
using Amazon.Runtime;

namespace Amazon.Rekognition
{
    public class AmazonRekognitionClient
    {
        private static readonly Color[] palette = { Color.Red, Color.Green, Color.Blue, Color.Yellow, Color.Black, Color.White, Color.Gray };

        /// <summary>
        /// The SDK client keeps the credentials and region to sign and route its calls; this stub
        /// ignores both, since it makes no call.
        /// </summary>
        public AmazonRekognitionClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public DetectLabelsResponse DetectLabels(DetectLabelsRequest request)
        {
            Color[] px;
            int w, h;
            string fichier = Path.GetTempFileName(); //libgdiplus (Mono) ne lit l'EXIF que depuis un fichier
            File.WriteAllBytes(fichier, request.Image.Bytes.ToArray());
            try
            {
                using (Bitmap bmp = new Bitmap(fichier))
                {
                    if (bmp.PropertyIdList.Contains(0x0112)) //orientation EXIF : les boites se rapportent a l'image redressee
                    {
                        switch (BitConverter.ToUInt16(bmp.GetPropertyItem(0x0112).Value, 0))
                        {
                            case 6: bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                            case 3: bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                            case 8: bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        }
                    }
                    double echelle = Math.Min(1, 400.0 / Math.Max(bmp.Width, bmp.Height)); //grande photo reduite
                    w = Math.Max(1, (int)(bmp.Width * echelle));
                    h = Math.Max(1, (int)(bmp.Height * echelle));
                    px = new Color[w * h];
                    using (Bitmap petite = new Bitmap(bmp, w, h))
                        for (int i = 0; i < w * h; i++)
                            px[i] = petite.GetPixel(i % w, i / w);
                }
            }
            finally
            {
                File.Delete(fichier);
            }

            //fond : la case de couleur (8 niveaux par canal) la plus frequente sur le bord
            Dictionary<int, int> bord = new Dictionary<int, int>();
            for (int i = 0; i < w * h; i++)
            {
                if (i % w == 0 || i % w == w - 1 || i < w || i >= w * (h - 1))
                {
                    int k = (px[i].R >> 5) << 6 | (px[i].G >> 5) << 3 | px[i].B >> 5;
                    bord[k] = bord.TryGetValue(k, out int n) ? n + 1 : 1;
                }
            }
            int c = bord.OrderByDescending(p => p.Value).First().Key;
            Color fond = Color.FromArgb((c >> 6) * 32 + 16, (c >> 3 & 7) * 32 + 16, (c & 7) * 32 + 16);
            bool[] objet = px.Select(p => Distance(p, fond) > 80 * 80).ToArray();

            List<Label> labels = new List<Label>();
            Dictionary<Label, int[]> pixels = new Dictionary<Label, int[]>(); //pixels proches du nom, pixels en tout
            bool[] vu = new bool[w * h];
            Stack<int> pile = new Stack<int>();
            for (int s = 0; s < w * h; s++)
            {
                if (!objet[s] || vu[s])
                    continue;
                List<int> region = new List<int>();
                vu[s] = true;
                pile.Push(s);
                while (pile.Count > 0)
                {
                    int i = pile.Pop(), x = i % w, y = i / w;
                    region.Add(i);
                    foreach (int j in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                    {
                        if (j >= 0 && objet[j] && !vu[j])
                        {
                            vu[j] = true;
                            pile.Push(j);
                        }
                    }
                }
                if (region.Count < Math.Max(16, w * h / 1000)) //poussiere ignoree
                    continue;

                var couleur = region.GroupBy(i => Nom(px[i])).OrderByDescending(g => g.Count()).First();
                Label label = labels.FirstOrDefault(l => l.Name == couleur.Key);
                if (label == null)
                {
                    label = new Label { Name = couleur.Key };
                    label.Parents.Add(new Parent { Name = "Shape" });
                    labels.Add(label);
                    pixels[label] = new int[2];
                }
                int gauche = region.Min(i => i % w), haut = region.Min(i => i / w);
                label.Instances.Add(new Instance
                {
                    BoundingBox = new BoundingBox
                    {
                        Left = (float)gauche / w,
                        Top = (float)haut / h,
                        Width = (region.Max(i => i % w) - gauche + 1F) / w,
                        Height = (region.Max(i => i / w) - haut + 1F) / h
                    }
                });
                pixels[label][0] += couleur.Count();
                pixels[label][1] += region.Count;
            }

            //le fond : un concept, sans objet, dont le parent est sa couleur
            var fondNoms = Enumerable.Range(0, w * h).Where(i => !objet[i]).GroupBy(i => Nom(px[i])).OrderByDescending(g => g.Count()).ToList();
            Label concept = new Label { Name = "Background" };
            concept.Parents.Add(new Parent { Name = fondNoms[0].Key });
            labels.Add(concept);
            pixels[concept] = new[] { fondNoms[0].Count(), fondNoms.Sum(g => g.Count()) };

            // The SDK's Label carries this score in a Confidence property, but the stub's Label
            // has none, so the value here only filters and orders the labels and is then dropped.
            Func<Label, float> confiance = l => 100F * pixels[l][0] / pixels[l][1];
            DetectLabelsResponse response = new DetectLabelsResponse();
            // A request that never sets MaxLabels leaves it at 0, so Take returns no labels,
            // whereas the service treats an absent value as 1000. An unset MinConfidence of 0
            // keeps every label, where the service defaults to 55.
            response.Labels.AddRange(labels.Where(l => confiance(l) >= request.MinConfidence).OrderByDescending(confiance).Take(request.MaxLabels));
            return response;
        }

        private static string Nom(Color p)
        {
            return palette.OrderBy(q => Distance(p, q)).First().Name;
        }

        private static int Distance(Color a, Color b)
        {
            return (a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B);
        }
    }
}
