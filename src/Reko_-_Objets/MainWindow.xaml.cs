/*
 * Lets the user pick a photo, sends its bytes to Amazon Rekognition label detection, and shows the
 * photo with numbered cyan boxes around detected objects, plus a text summary of all labels. A
 * button click calls Objet. Objet calls GetImageFromFile, which reads the file and stores its path
 * and open stream in fields, then imageAffiche, which builds an upright bitmap from that path
 * using the stream's EXIF orientation. Objet draws the bitmap and boxes into a DrawingVisual,
 * renders it for the imgSource control, and builds strResultat, which the click handler copies
 * into txtResultat. GetImageFromFile must run before imageAffiche, since it sets path and rewinds
 * the shared stream.
 */
using System;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using Amazon.Rekognition;
using Amazon.Rekognition.Model;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Amazon;
using Amazon.Runtime;

namespace RekoObjets
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private RegionEndpoint AWSreg = RegionEndpoint.EUWest1;//indiquer la region EW de vos services AWS
        /// <summary>
        /// Credentials are read once, when the window is constructed, from the AWSAccessKey and
        /// AWSSecretKey entries of the application settings.
        /// </summary>
        private BasicAWSCredentials AWSCred = new BasicAWSCredentials(System.Configuration.ConfigurationManager.AppSettings["AWSAccessKey"], System.Configuration.ConfigurationManager.AppSettings["AWSSecretKey"]);//indiquez votre cle pblq et prvt dans App.config

        private BitmapSource imageSource;
        /// <summary>
        /// Set by GetImageFromFile, rewound to the start there, and read again by imageAffiche for
        /// the orientation metadata.
        /// </summary>
        private Stream stream = null;
        /// <summary>
        /// Full path of the chosen file; imageAffiche loads the displayed pixels from it, not from
        /// the stream.
        /// </summary>
        private string path = "";
        private string strResultat = "";
        private int orientationjpg = 0; //0, 90, 180 ou 270 degres

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole detection synchronously on the UI thread; when Objet returns early,
        /// strResultat has already been reset to empty, so the text box is cleared.
        /// </summary>
        private void BtnImage_Click(object sender, RoutedEventArgs e)
        {
            Objet();
            txtResultat.Text = strResultat;
        }

        public BitmapSource imageAffiche(Stream stream)
        {
            // Reset so a previous photo's rotation never carries over to a photo without an
            // orientation tag.
            orientationjpg = 0;
            BitmapFrame bitmapFrame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);//creer un Frame (image like) depuis image jpg
            BitmapMetadata metadata = bitmapFrame.Metadata as BitmapMetadata;//obtenir les metadata de l'image

            if (metadata != null && metadata.ContainsQuery("System.Photo.Orientation"))//Si l'image contient l'orientation
            {
                object o = metadata.GetQuery("System.Photo.Orientation");//obtenir l'orientation si elle est definie
                if (o != null) //0, 90, 180 ou 270 degres
                {
                    // EXIF orientation codes: 6 means turn 90 degrees clockwise, 3 means 180, 8
                    // means 270; code 1 and the mirrored codes 2, 4, 5 and 7 leave the angle at 0,
                    // so mirroring is not undone.
                    switch ((ushort)o)
                    {
                        case 6: orientationjpg = 90; break;
                        case 3: orientationjpg = 180; break;
                        case 8: orientationjpg = 270; break;
                    }
                }
            }

            // The pixels come from the file at path, opened separately; the stream here only
            // supplies metadata.
            imageSource = new BitmapImage(new Uri(path));//creation de l'image basee sur le fichier choisie par utilisateur

            if (orientationjpg != 0)
            {
                TransformedBitmap transformedBitmap = new TransformedBitmap();
                transformedBitmap.BeginInit();
                transformedBitmap.Source = imageSource;
                // Positive angles turn clockwise; for 90 or 270 width and height swap, e.g. a
                // 4000x3000 photo tagged 6 becomes 3000x4000, and Objet scales the boxes by these
                // rotated sizes.
                transformedBitmap.Transform = new RotateTransform(orientationjpg);
                transformedBitmap.EndInit();

                return transformedBitmap; // on renvoie l'image avec transformation
            }
            else
                return imageSource;//on renvoie l'image sans transformation

        }
        public Amazon.Rekognition.Model.Image GetImageFromFile()
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.InitialDirectory = @"C:\Users\user01\Desktop\Namibie";
            fd.ShowDialog();
            path = fd.FileName;

            Amazon.Rekognition.Model.Image img = new Amazon.Rekognition.Model.Image();

            try
            {
                stream = fd.OpenFile(); //open a stream to read the image from file

                // The whole file is copied into memory because the request carries raw image bytes
                // rather than a file reference.
                byte[] data = new byte[stream.Length]; //prepare the array
                stream.Read(data, 0, (int)stream.Length);//store in the array

                //attribute this array to the image object, sent via Amazon Rekognition GETImage
                img.Bytes = new System.IO.MemoryStream(data);
                // Rewinds the shared stream so imageAffiche reads the metadata from the first
                // byte.
                stream.Position = 0;
                return img;
            }
            catch (Exception e)
            {
                // Any failure while opening or reading the file is shown and turned into null,
                // which Objet treats as nothing to do.
                MessageBox.Show(e.ToString());
                return null;
            }
        }

        public void Objet()
        {
            strResultat = "";
            AmazonRekognitionClient rekoClient = new AmazonRekognitionClient(AWSCred, AWSreg);//obtenir l'objet client permettant d'utiliser l'API

            // Asks for at most 20 labels, each with at least 90 percent confidence;
            // GetImageFromFile runs here, so the file dialog opens while the request is built.
            DetectLabelsRequest detectLabelsRequest = new DetectLabelsRequest()
            {
                Image = GetImageFromFile(),
                MaxLabels = 20,
                MinConfidence = 90F
            };

            if (detectLabelsRequest.Image == null)
                return;

            // Reached only after a successful read, since this depends on the path and stream set
            // by GetImageFromFile.
            BitmapSource bitmapSource = imageAffiche(stream);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn at its pixel size in device-independent units; with the 96 DPI target
                // bitmap below, one unit equals one pixel, so the box coordinates line up with the
                // picture whatever DPI the file declares.
                dc.DrawImage(bitmapSource, new Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));

                try
                {
                    int objet = 0; //compteur du nbr d'objet detecte
                    int element = 0; //compteur du nbr d'element/concept detecte

                    DetectLabelsResponse detectLabelsResponse = rekoClient.DetectLabels(detectLabelsRequest);

                    foreach (Label label in detectLabelsResponse.Labels)
                    {
                        // A label with instances is a located object; the others are scene or
                        // concept labels with no position.
                        if (label.Instances.Count != 0) //si l'elem de la boucle est un objet
                        {
                            objet++;
                            // Counts this label's instances for the summary; every box of the
                            // label shows the same number, the object counter.
                            int position = 0;
                            foreach (var instance in label.Instances)
                            {
                                position++;
                                // Bounding boxes are ratios of the image size, e.g. Left 0.25 and
                                // Width 0.5 on an 800-pixel-wide image give a box from x 200 to x
                                // 600.
                                dc.DrawRectangle(
                                    null,
                                    new Pen(System.Windows.Media.Brushes.Cyan, 2),
                                    new Rect(
                                        instance.BoundingBox.Left * bitmapSource.PixelWidth,
                                        instance.BoundingBox.Top * bitmapSource.PixelHeight,
                                        instance.BoundingBox.Width * bitmapSource.PixelWidth,
                                        instance.BoundingBox.Height * bitmapSource.PixelHeight
                                        )
                                    );
                                dc.DrawText(
                                    new FormattedText(
                                        objet.ToString(), System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                                        new Typeface(
                                            new FontFamily("Verdana"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal,
                                            new FontFamily("Calibri")
                                            ),
                                         32,
                                         System.Windows.Media.Brushes.Cyan
                                        ),
                                    new System.Windows.Point(
                                        instance.BoundingBox.Left * bitmapSource.PixelWidth,
                                        instance.BoundingBox.Top * bitmapSource.PixelHeight
                                    ));
                            }
                            // For a second object label Person with 3 instances this gives "2 - 3
                            // objet(s) : Person. ".
                            strResultat += String.Format("{0} - {1} objet(s) : {2}. ", objet, position, label.Name);//CONCAT objet_compteur + nbr de ref objet + libelle de l'objet
                        }

                        else
                        {
                            element++;
                            strResultat += "Elément/Concept : " + label.Name + ". ";
                        }
                        if (label.Parents.Count != 0)
                        {
                            strResultat += "Parents: ";
                            foreach (Parent p in label.Parents)
                            {
                                strResultat += p.Name + ", ";
                            }

                            // Removes the separator after the last parent, e.g. "Parents: Animal,
                            // Mammal, " becomes "Parents: Animal, Mammal".
                            strResultat = strResultat.TrimEnd(',', ' ');

                        }

                        strResultat += "\n";

                        foreach (var instance in label.Instances)
                        {
                            dc.DrawRectangle(
                                null,
                                new Pen(System.Windows.Media.Brushes.Cyan, 2),
                                new Rect(
                                    instance.BoundingBox.Left * bitmapSource.PixelWidth,
                                    instance.BoundingBox.Top * bitmapSource.PixelHeight,
                                    instance.BoundingBox.Width * bitmapSource.PixelWidth,
                                    instance.BoundingBox.Height * bitmapSource.PixelHeight
                                )
                            );
                            dc.DrawText(
                                new FormattedText(
                                    objet.ToString(), System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                                    new Typeface(
                                        new FontFamily("Verdana"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal,
                                        new FontFamily("Calibri")
                                        ),
                                     32,
                                     System.Windows.Media.Brushes.Cyan
                                    ),
                                new System.Windows.Point(
                                    instance.BoundingBox.Left * bitmapSource.PixelWidth,
                                    instance.BoundingBox.Top * bitmapSource.PixelHeight
                                ));
                        }
                    }
                    // The totals are prepended after the loop because they are known only once
                    // every label has been counted.
                    strResultat = string.Format("\n{0} objet(s) et {1} élément(s) détecté(s).\n", objet, element) + strResultat;

                }
                catch (Exception ex)
                {
                    // A failed API call only shows its message; the image is still rendered below
                    // without boxes, and the text keeps whatever was built before the failure.
                    MessageBox.Show(ex.Message);
                }
            }
            
            // Pbgra32 at 96 DPI matches the pixel-sized drawing above, so the output has exactly
            // the bitmap's pixel dimensions.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                96,
                96,
                PixelFormats.Pbgra32
            );

            bitmap.Render(visual);
            // The rendered bitmap replaces the previous result in the window's image control.
            imgSource.Source = bitmap;
        }
    }
}
