/*
 * Builds calibration images as textures: ArUco corner markers with needle and cross reference
 * marks, plain, gray and focus patterns, and control-cross images. It also builds masks that mark
 * where those shapes are drawn. Shape positions come from shared geometry helpers, so an image and
 * a mask built at the same width and height line up pixel for pixel. Most patterns are drawn on
 * single-channel Mats and turned into RGB24 textures by greyMatToRgbTexture, which releases the
 * Mat it is given. Tuning crosses are drawn as a gray outer cross with a smaller black cross on
 * top.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using UnityEngine;


public class ImageGenerator
{
    /// <summary>
    /// Gap in pixels between each image edge and the nearest corner marker; MARKER_SIZE is the side
    /// length of each marker.
    /// </summary>
    public const int MARKER_OFFSET = 10;
    public const int MARKER_SIZE = 200;
    /// <summary>
    /// Gray level (0..255) of the halo cross drawn behind each black tuning cross. The two scales
    /// below set how much longer and thicker the halo is than the core.
    /// </summary>
    public const double CALIBRATION_CROSS_OUTER_GRAY = 128;
    private const double CALIBRATION_CROSS_OUTER_LENGTH_SCALE = 1.18d;
    private const double CALIBRATION_CROSS_OUTER_WIDTH_SCALE = 3.0d;

    /// <summary>
    /// Margin in pixels passed to GridBoard.draw around the printed board.
    /// </summary>
    public const int ARUCO_BORDER = 4;


    /// <summary>
    /// DICT_4X4_50 marker IDs placed in the four corners of the ArUco image, one ID per corner.
    /// </summary>
    public const int ARUCO_TOP_LEFT_ID = 1;
    public const int ARUCO_TOP_RIGHT_ID = 3;
    public const int ARUCO_BOTTOM_LEFT_ID = 5;
    public const int ARUCO_BOTTOM_RIGHT_ID = 7;
    /// <summary>
    /// Expands the single-channel Mat to three channels in place and copies it into a new RGB24
    /// texture. The input Mat is released afterwards, so callers must not touch it again.
    /// </summary>
    private static Texture2D greyMatToRgbTexture(Mat img)
    {
        Texture2D texture = new Texture2D(img.width(), img.height(), TextureFormat.RGB24, false);
        Imgproc.cvtColor(img, img, Imgproc.COLOR_GRAY2BGR);
        Utils.fastMatToTexture2D(img, texture);
        img.release();
        return texture;
    }

    /// <summary>
    /// Draws an 8x8 grid of DICT_5X5_100 markers into a square image imageWidth pixels wide and
    /// returns the GridBoard through out. The 0.04 and 0.01 are the board's marker length and gap
    /// in board units; the drawing is scaled to fit the image.
    /// </summary>
    public static Texture2D GenerateArucoBoard(int imageWidth, out GridBoard board)
    {

        Dictionary dictionary = Aruco.getPredefinedDictionary(Aruco.DICT_5X5_100);

        board = GridBoard.create(8, 8, 0.04f , 0.01f, dictionary);
        Mat boardImage = Mat.zeros(imageWidth, imageWidth, 0);
        board.draw(new Size(imageWidth, imageWidth), boardImage, ARUCO_BORDER);

        return greyMatToRgbTexture(boardImage);
    }

    /// <summary>
    /// The base variant has only the four corner markers; GenerateArucoImage adds the needles and
    /// crosses from GetCalibrationReferenceShapes on top.
    /// </summary>
    public static Texture2D GenerateArucoBaseImage(int width, int height) {
        return GenerateArucoImageInternal(width, height, false);
    }

    public static Texture2D GenerateArucoImage(int width, int height)
    {
        return GenerateArucoImageInternal(width, height, true);
    }

    /// <summary>
    /// An all-white frame of the requested size.
    /// </summary>
    public static Texture2D GenerateCleanCalibrationBaseImage(int width, int height) {
        Mat img = new Mat(height, width, CvType.CV_8UC1);
        img.setTo(new Scalar(255));
        return greyMatToRgbTexture(img);
    }

    /// <summary>
    /// Draws five tuning crosses at the four corners and the center. For each one the gray halo is
    /// drawn first and the black core second, so the core stays visible on top.
    /// </summary>
    public static Texture2D GenerateFiveCrossCalibrationImage(int width, int height) {
        Mat img = new Mat(height, width, CvType.CV_8UC1);
        img.setTo(new Scalar(255));
        foreach (CalibrationReferenceShape shape in GetCalibrationTuningReferenceShapes(width, height)) {
            DrawCalibrationReferenceShape(img, GetCalibrationTuningOuterShape(shape), CALIBRATION_CROSS_OUTER_GRAY);
            DrawCalibrationReferenceShape(img, shape, 0);
        }
        return greyMatToRgbTexture(img);
    }

    /// <summary>
    /// Labels for the kinds of calibration pattern. The generators in this class are called
    /// directly and do not read this enum.
    /// </summary>
    public enum CalibrationProjectionPattern {
        Base,
        References,
        CleanBase,
        FiveCrosses,
        OutputControl,
        Focus,
        NeutralGray,
        GeometryValidation
    }

    /// <summary>
    /// A light gray (220) background with five checkerboard patches and two gratings crossing at
    /// the middle. Patch size is a fifth of the shorter side, but at least 96; for example,
    /// 1920x1080 gives 216.
    /// </summary>
    public static Texture2D GenerateFocusCalibrationImage(int width, int height) {
        Mat img = new Mat(height, width, CvType.CV_8UC1, new Scalar(220));
        int patchSize = Math.Max(96, Math.Min(width, height) / 5);
        List<Point> patchCenters = new List<Point> {
            new Point(width * 0.16, height * 0.16),
            new Point(width * 0.84, height * 0.16),
            new Point(width * 0.5, height * 0.5),
            new Point(width * 0.16, height * 0.84),
            new Point(width * 0.84, height * 0.84)
        };
        foreach (Point center in patchCenters) {
            DrawFocusPatch(img, center, patchSize);
        }

        // The grating period is patchSize/20 with a minimum of 6, so it is 10 when the patch is
        // 216. Lines are 1 px wide and alternate black and white every period, with the gray
        // background between them, inside a band from 46% to 54% of the image.
        int gratingPeriod = Math.Max(6, patchSize / 20);
        for (int x = 0; x < width; x += gratingPeriod) {
            Imgproc.line(img, new Point(x, height * 0.46), new Point(x, height * 0.54), new Scalar((x / gratingPeriod % 2 == 0) ? 0 : 255), 1);
        }
        for (int y = 0; y < height; y += gratingPeriod) {
            Imgproc.line(img, new Point(width * 0.46, y), new Point(width * 0.54, y), new Scalar((y / gratingPeriod % 2 == 0) ? 0 : 255), 1);
        }
        return greyMatToRgbTexture(img);
    }

    /// <summary>
    /// A flat gray frame at level 180.
    /// </summary>
    public static Texture2D GenerateNeutralGrayCalibrationImage(int width, int height) {
        return greyMatToRgbTexture(new Mat(height, width, CvType.CV_8UC1, new Scalar(180)));
    }

    /// <summary>
    /// Checker squares are patchSize/16 pixels (at least 3), so a 216 patch gives 13. Near the left
    /// or top edge the start is clamped to 0 and the patch keeps its full size; at the right or
    /// bottom the end is clamped to the image, which shrinks the patch. Parity is counted from
    /// x0,y0, so the top-left square is always dark.
    /// </summary>
    private static void DrawFocusPatch(Mat img, Point center, int patchSize) {
        int checkerSize = Math.Max(3, patchSize / 16);
        int halfSize = patchSize / 2;
        int x0 = Math.Max(0, (int)center.x - halfSize);
        int y0 = Math.Max(0, (int)center.y - halfSize);
        int x1 = Math.Min(img.cols(), x0 + patchSize);
        int y1 = Math.Min(img.rows(), y0 + patchSize);
        for (int y = y0; y < y1; y += checkerSize) {
            for (int x = x0; x < x1; x += checkerSize) {
                bool dark = (((x - x0) / checkerSize + (y - y0) / checkerSize) & 1) == 0;
                Imgproc.rectangle(img,
                                  new Point(x, y),
                                  new Point(Math.Min(x1 - 1, x + checkerSize - 1), Math.Min(y1 - 1, y + checkerSize - 1)),
                                  new Scalar(dark ? 0 : 255),
                                  -1);
            }
        }
        // A 2 px black frame around the clipped patch area.
        Imgproc.rectangle(img,
                          new Point(x0, y0),
                          new Point(x1 - 1, y1 - 1),
                          new Scalar(0),
                          2);
    }

    /// <summary>
    /// Draws control crosses at the five tuning-cross positions.
    /// </summary>
    public static Texture2D GenerateArucoOutputControlImage(int width, int height) {
        return GenerateControlCrossImage(width, height, GetPerspectiveOutputControlPoints(width, height));
    }

    /// <summary>
    /// Nine points on a 3x3 grid at 23%, 50% and 77% of each dimension, labeled G1..G9 row by row
    /// from the top left. For example, row 1, column 2 gives 1*3+2+1 = G6 at (0.77w, 0.5h).
    /// </summary>
    public static List<CalibrationControlPoint> GetGeometryValidationPoints(int width, int height) {
        List<CalibrationControlPoint> points = new List<CalibrationControlPoint>();
        double[] normalizedX = { 0.23, 0.50, 0.77 };
        double[] normalizedY = { 0.23, 0.50, 0.77 };
        for (int row = 0; row < normalizedY.Length; row++) {
            for (int col = 0; col < normalizedX.Length; col++) {
                points.Add(new CalibrationControlPoint($"G{(row * normalizedX.Length + col + 1)}",
                                                       new Point(width * normalizedX[col], height * normalizedY[row])));
            }
        }
        return points;
    }

    public static Texture2D GenerateGeometryValidationImage(int width, int height) {
        return GenerateControlCrossImage(width, height, GetGeometryValidationPoints(width, height));
    }

    /// <summary>
    /// Draws black crosses on a white three-channel image. The arm half-length is height/70 (at
    /// least 14) and the stroke is height/300 (at least 3), so 1080 rows give 15 and 3.
    /// </summary>
    private static Texture2D GenerateControlCrossImage(int width, int height, List<CalibrationControlPoint> points) {
        Mat img = new Mat(height, width, CvType.CV_8UC3);
        img.setTo(new Scalar(255, 255, 255));
        int size = Math.Max(14, height / 70);
        int thickness = Math.Max(3, height / 300);
        foreach (CalibrationControlPoint point in points) {
            DrawControlCross(img, point.Position, size, thickness, new Scalar(0, 0, 0));
        }
        Texture2D texture = new Texture2D(img.width(), img.height(), TextureFormat.RGB24, false);
        // Channels are swapped before the upload, as in CameraTexture. On pure black and white
        // this swap changes nothing.
        Imgproc.cvtColor(img, img, Imgproc.COLOR_RGB2BGR);
        Utils.fastMatToTexture2D(img, texture);
        img.release();
        return texture;
    }

    /// <summary>
    /// Draws control crosses and a ring around each given impact position. If controlPoints is
    /// null, the five tuning-cross points are used. unityImpactPositions cannot be null, because
    /// the foreach would throw.
    /// </summary>
    public static Texture2D GenerateOutputResponseControlImage(int width, int height, List<Vector2> unityImpactPositions, List<CalibrationControlPoint> controlPoints = null) {
        Mat img = new Mat(height, width, CvType.CV_8UC3);
        img.setTo(new Scalar(255, 255, 255));

        int size = Math.Max(14, height / 70);
        int thickness = Math.Max(3, height / 300);
        foreach (CalibrationControlPoint point in controlPoints ?? GetPerspectiveOutputControlPoints(width, height)) {
            DrawControlCross(img, point.Position, size, thickness, new Scalar(0, 0, 0));
        }

        // The ring radius is the cross size plus height/120 (at least 8), so 1080 rows give 15 + 9
        // = 24 px. The ring stroke is height/180 (at least 6).
        int impactRadius = Math.Max(8, height / 120);
        int circleRadius = size + impactRadius;
        int circleThickness = Math.Max(6, height / 180);
        foreach (Vector2 unityImpactPosition in unityImpactPositions) {
            // Unity texture coordinates have y=0 at the bottom, while the
            // projector/OpenCV image coordinates have y=0 at the top.
            Point impactPosition = new Point(unityImpactPosition.x, height - unityImpactPosition.y);
            // For example, with height 1080 a Unity y of 100 becomes image row 980.
            Imgproc.circle(img, impactPosition, circleRadius, new Scalar(200, 0, 0), circleThickness, Imgproc.LINE_AA);
        }

        Texture2D texture = new Texture2D(img.width(), img.height(), TextureFormat.RGB24, false);
        Imgproc.cvtColor(img, img, Imgproc.COLOR_RGB2BGR);
        Utils.fastMatToTexture2D(img, texture);
        img.release();
        return texture;
    }

    private static Texture2D GenerateArucoImageInternal(int width, int height, bool drawReferenceShapes)
    {
        return greyMatToRgbTexture(GenerateArucoImageMat(width, height, drawReferenceShapes));
    }

    /// <summary>
    /// Copies four 200 px DICT_4X4_50 markers onto a white image, each inset MARKER_OFFSET from its
    /// corner. One scratch Mat is redrawn for each marker and then copied into that corner's
    /// region. Each dimension needs at least 2*(10+200) = 420 px for the four corner regions to
    /// stay apart.
    /// </summary>
    private static Mat GenerateArucoImageMat(int width, int height, bool drawReferenceShapes) {
        Mat img = new Mat(height, width, CvType.CV_8UC1);
        img.setTo(new Scalar(255));

        Dictionary dictionary = Aruco.getPredefinedDictionary(Aruco.DICT_4X4_50);

        Mat boardImage = Mat.zeros(MARKER_SIZE, MARKER_SIZE, 0);

        Aruco.drawMarker(dictionary, ARUCO_TOP_LEFT_ID, MARKER_SIZE, boardImage, 1);
        boardImage.copyTo(img.submat(MARKER_OFFSET, MARKER_OFFSET + MARKER_SIZE, MARKER_OFFSET, MARKER_OFFSET + MARKER_SIZE));

        Aruco.drawMarker(dictionary, ARUCO_TOP_RIGHT_ID, MARKER_SIZE, boardImage, 1);
        // The right-hand columns run from width-210 to width-10, so a 1920-wide image gives
        // 1710..1910.
        boardImage.copyTo(img.submat(MARKER_OFFSET, MARKER_OFFSET + MARKER_SIZE, width - MARKER_OFFSET - MARKER_SIZE, width - MARKER_OFFSET - MARKER_SIZE + MARKER_SIZE));

        Aruco.drawMarker(dictionary, ARUCO_BOTTOM_LEFT_ID, MARKER_SIZE, boardImage, 1);
        boardImage.copyTo(img.submat(height - MARKER_OFFSET - MARKER_SIZE, height - MARKER_OFFSET - MARKER_SIZE + MARKER_SIZE, MARKER_OFFSET, MARKER_OFFSET + MARKER_SIZE));

        Aruco.drawMarker(dictionary, ARUCO_BOTTOM_RIGHT_ID, MARKER_SIZE, boardImage, 1);
        boardImage.copyTo(img.submat(height - MARKER_OFFSET - MARKER_SIZE, height - MARKER_OFFSET - MARKER_SIZE + MARKER_SIZE, width - MARKER_OFFSET - MARKER_SIZE, width - MARKER_OFFSET - MARKER_SIZE + MARKER_SIZE));

        // Reference shapes are drawn in black after the markers, using the same list that
        // BuildCalibrationReferenceMask uses.
        if (drawReferenceShapes) {
            DrawCalibrationReferenceShapes(img, width, height);
        }
        return img;
    }

    /// <summary>
    /// A labeled pixel position in image coordinates, where y grows downward.
    /// </summary>
    public struct CalibrationControlPoint {
        public string Label;
        public Point Position;

        public CalibrationControlPoint(string label, Point position) {
            Label = label;
            Position = position;
        }
    }

    /// <summary>
    /// For a Needle, Length and Width are the rhombus diagonals and AngleDegrees turns the long
    /// diagonal. For a Cross, Length is the arm half-span from the center and Width is the stroke
    /// thickness; the angle is not used when a cross is drawn.
    /// </summary>
    public struct CalibrationReferenceShape {
        public string Label;
        public Point Position;
        public CalibrationReferenceShapeType Type;
        public double AngleDegrees;
        public double Length;
        public double Width;

        public CalibrationReferenceShape(string label,
                                         Point position,
                                         double angleDegrees,
                                         double length,
                                         double width,
                                         CalibrationReferenceShapeType type = CalibrationReferenceShapeType.Needle) {
            Label = label;
            Position = position;
            Type = type;
            AngleDegrees = angleDegrees;
            Length = length;
            Width = width;
        }

        /// <summary>
        /// A cross with Length 18 and Width 4 gives (37*4*2) - 16 = 280. A needle 86 by 22 gives
        /// 946.
        /// </summary>
        public double ExpectedArea {
            get {
                if (Type == CalibrationReferenceShapeType.Cross) {
                    // Perpendicular crossed rectangles sharing a small center square.
                    return Math.Max(1, ((Length * 2.0 + 1.0) * Width * 2.0) - Width * Width);
                }
                // Compass needle: rhombus with the given diagonals.
                return Length * Width * 0.5;
            }
        }
    }

    public enum CalibrationReferenceShapeType {
        Needle,
        Cross
    }

    /// <summary>
    /// Thirteen points: three along the top margin and three along the bottom at 30%, 50% and 70%
    /// across, three along each side margin at 30%, 50% and 70% down, and the center. Side margins
    /// are 5.5% of width (at least 56) and top and bottom margins are 7.5% of height (at least 50);
    /// 1920x1080 gives 105.6 and 81.
    /// </summary>
    public static List<CalibrationControlPoint> GetCalibrationControlPoints(int width, int height) {
        double margin = Math.Max(56d, width * 0.055);
        double topBottomMargin = Math.Max(50d, height * 0.075);
        double left = margin;
        double right = width - margin;
        double top = topBottomMargin;
        double bottom = height - topBottomMargin;
        double xLeftThird = width * 0.30;
        double xRightThird = width * 0.70;
        double yTopThird = height * 0.30;
        double yBottomThird = height * 0.70;
        double centerX = width * 0.50;
        double centerY = height * 0.50;

        List<CalibrationControlPoint> points = new List<CalibrationControlPoint>();
        points.Add(new CalibrationControlPoint("top-left", new Point(xLeftThird, top)));
        points.Add(new CalibrationControlPoint("top", new Point(centerX, top)));
        points.Add(new CalibrationControlPoint("top-right", new Point(xRightThird, top)));
        points.Add(new CalibrationControlPoint("bottom-left", new Point(xLeftThird, bottom)));
        points.Add(new CalibrationControlPoint("bottom", new Point(centerX, bottom)));
        points.Add(new CalibrationControlPoint("bottom-right", new Point(xRightThird, bottom)));
        points.Add(new CalibrationControlPoint("left-top", new Point(left, yTopThird)));
        points.Add(new CalibrationControlPoint("left", new Point(left, centerY)));
        points.Add(new CalibrationControlPoint("left-bottom", new Point(left, yBottomThird)));
        points.Add(new CalibrationControlPoint("right-top", new Point(right, yTopThird)));
        points.Add(new CalibrationControlPoint("right", new Point(right, centerY)));
        points.Add(new CalibrationControlPoint("right-bottom", new Point(right, yBottomThird)));
        points.Add(new CalibrationControlPoint("center", new Point(centerX, centerY)));
        return points;
    }

    /// <summary>
    /// Reuses the five tuning-cross centers and their labels (tl, tr, bl, br, c), so output-control
    /// images line up with the tuning crosses.
    /// </summary>
    public static List<CalibrationControlPoint> GetPerspectiveOutputControlPoints(int width, int height) {
        List<CalibrationControlPoint> outerCrossPoints = new List<CalibrationControlPoint>();
        foreach (CalibrationReferenceShape shape in GetCalibrationTuningReferenceShapes(width, height)) {
            outerCrossPoints.Add(new CalibrationControlPoint(shape.Label, shape.Position));
        }
        return outerCrossPoints;
    }

    /// <summary>
    /// Ten needles at ±45 degrees, placed just inside the corner markers and around the center,
    /// followed by thirteen crosses x01..x13. The list order fixes the order in which shapes are
    /// drawn into images and masks.
    /// </summary>
    public static List<CalibrationReferenceShape> GetCalibrationReferenceShapes(int width, int height)
    {
        // Needle columns sit 6.5% of the width past the marker edge, so 1920 wide gives 210 +
        // 124.8 = 334.8 from each side.
        double leftNeedleX = MARKER_OFFSET + MARKER_SIZE + width * 0.065;
        double rightNeedleX = width - MARKER_OFFSET - MARKER_SIZE - width * 0.065;
        double topNeedleY = MARKER_OFFSET + MARKER_SIZE + height * 0.085;
        double bottomNeedleY = height - MARKER_OFFSET - MARKER_SIZE - height * 0.085;

        List<CalibrationReferenceShape> shapes = new List<CalibrationReferenceShape>();

        // With 1920x1080, needles are 147 long and 25 wide.
        int needleLength = Math.Max(86, width / 13);
        int needleWidth = Math.Max(22, height / 42);

        shapes.Add(new CalibrationReferenceShape("n01", new Point(leftNeedleX, topNeedleY), +45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n02", new Point(width * 0.50, topNeedleY), -45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n03", new Point(rightNeedleX, topNeedleY), +45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n04", new Point(leftNeedleX, height * 0.50), -45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n05", new Point(width * 0.37, height * 0.43), +45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n06", new Point(width * 0.63, height * 0.57), -45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n07", new Point(rightNeedleX, height * 0.50), +45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n08", new Point(leftNeedleX, bottomNeedleY), +45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n09", new Point(width * 0.50, bottomNeedleY), -45, needleLength, needleWidth));
        shapes.Add(new CalibrationReferenceShape("n10", new Point(rightNeedleX, bottomNeedleY), +45, needleLength, needleWidth));

        // x01..x13: positions match GetCalibrationControlPoints, drawn as crosses.
        int crossLength = Math.Max(12, height / 80);
        // These sizes match DrawCalibrationControlPoints, giving 13 and 3 at 1080 rows.
        int crossWidth = Math.Max(3, height / 320);
        int crossIndex = 1;
        foreach (CalibrationControlPoint point in GetCalibrationControlPoints(width, height)) {
            // D2 zero-pads the index, so labels run x01..x13.
            shapes.Add(new CalibrationReferenceShape($"x{crossIndex:D2}",
                                                     point.Position,
                                                     0,
                                                     crossLength,
                                                     crossWidth,
                                                     CalibrationReferenceShapeType.Cross));
            crossIndex++;
        }

        return shapes;
    }

    /// <summary>
    /// Five crosses at the corners of the same margin rectangle as GetCalibrationControlPoints,
    /// plus the center. The arm half-length is height/58 (at least 18) and the stroke is height/260
    /// (at least 4), which gives 18 and 4 at 1080 rows.
    /// </summary>
    public static List<CalibrationReferenceShape> GetCalibrationTuningReferenceShapes(int width, int height) {
        double margin = Math.Max(56d, width * 0.055);
        double topBottomMargin = Math.Max(50d, height * 0.075);
        int crossLength = Math.Max(18, height / 58);
        int crossWidth = Math.Max(4, height / 260);
        double left = margin;
        double right = width - margin;
        double top = topBottomMargin;
        double bottom = height - topBottomMargin;
        double centerX = width * 0.5;
        double centerY = height * 0.5;

        List<CalibrationReferenceShape> shapes = new List<CalibrationReferenceShape>();
        shapes.Add(new CalibrationReferenceShape("tl", new Point(left, top), 0, crossLength, crossWidth, CalibrationReferenceShapeType.Cross));
        shapes.Add(new CalibrationReferenceShape("tr", new Point(right, top), 0, crossLength, crossWidth, CalibrationReferenceShapeType.Cross));
        shapes.Add(new CalibrationReferenceShape("bl", new Point(left, bottom), 0, crossLength, crossWidth, CalibrationReferenceShapeType.Cross));
        shapes.Add(new CalibrationReferenceShape("br", new Point(right, bottom), 0, crossLength, crossWidth, CalibrationReferenceShapeType.Cross));
        shapes.Add(new CalibrationReferenceShape("c", new Point(centerX, centerY), 0, crossLength, crossWidth, CalibrationReferenceShapeType.Cross));
        return shapes;
    }

    /// <summary>
    /// A black mask with every reference shape drawn in 255 at its core size. These are the same
    /// shapes GenerateArucoImage draws in black.
    /// </summary>
    public static Mat BuildCalibrationReferenceMask(int width, int height)
    {
        Mat mask = Mat.zeros(height, width, CvType.CV_8UC1);
        foreach (CalibrationReferenceShape shape in GetCalibrationReferenceShapes(width, height))
        {
            DrawCalibrationReferenceShape(mask, shape, 255);
        }
        return mask;
    }

    /// <summary>
    /// The mask covers the outer halo crosses. Each halo has the same center and is at least 2 px
    /// longer and thicker than its core, so it contains the whole core.
    /// </summary>
    public static Mat BuildCalibrationTuningReferenceMask(int width, int height) {
        Mat mask = Mat.zeros(height, width, CvType.CV_8UC1);
        foreach (CalibrationReferenceShape shape in GetCalibrationTuningReferenceShapes(width, height)) {
            DrawCalibrationReferenceShape(mask, GetCalibrationTuningOuterShape(shape), 255);
        }
        return mask;
    }

    /// <summary>
    /// A mask of one tuning shape at its halo size; BuildCalibrationTuningBlackCoreShapeMask gives
    /// the same shape at its core size.
    /// </summary>
    public static Mat BuildCalibrationTuningReferenceShapeMask(int width, int height, CalibrationReferenceShape shape) {
        Mat mask = Mat.zeros(height, width, CvType.CV_8UC1);
        DrawCalibrationReferenceShape(mask, GetCalibrationTuningOuterShape(shape), 255);
        return mask;
    }

    public static Mat BuildCalibrationTuningBlackCoreShapeMask(int width, int height, CalibrationReferenceShape shape) {
        Mat mask = Mat.zeros(height, width, CvType.CV_8UC1);
        DrawCalibrationReferenceShape(mask, shape, 255);
        return mask;
    }

    public static Mat BuildCalibrationReferenceShapeMask(int width, int height, CalibrationReferenceShape shape)
    {
        Mat mask = Mat.zeros(height, width, CvType.CV_8UC1);
        DrawCalibrationReferenceShape(mask, shape, 255);
        return mask;
    }

    /// <summary>
    /// Shapes that are not crosses pass through unchanged. A cross grows 1.18x in length and 3x in
    /// stroke, each by at least 2 px; for example, 18/4 becomes max(20, 21) = 21 and max(6, 12) =
    /// 12.
    /// </summary>
    private static CalibrationReferenceShape GetCalibrationTuningOuterShape(CalibrationReferenceShape shape) {
        if (shape.Type != CalibrationReferenceShapeType.Cross) {
            return shape;
        }
        // A larger concentric cross around the dark inner cross.
        return new CalibrationReferenceShape(shape.Label,
                                             shape.Position,
                                             shape.AngleDegrees,
                                             Math.Max(shape.Length + 2.0, Math.Round(shape.Length * CALIBRATION_CROSS_OUTER_LENGTH_SCALE)),
                                             Math.Max(shape.Width + 2.0, Math.Round(shape.Width * CALIBRATION_CROSS_OUTER_WIDTH_SCALE)),
                                             shape.Type);
    }

    private static void DrawCalibrationReferenceShapes(Mat img, int width, int height)
    {
        // The same shape list defines the detection mask.
        foreach (CalibrationReferenceShape shape in GetCalibrationReferenceShapes(width, height))
        {
            DrawCalibrationReferenceShape(img, shape, 0);
        }
    }

    /// <summary>
    /// The cast to int truncates fractional cross sizes before drawing.
    /// </summary>
    private static void DrawCalibrationReferenceShape(Mat img, CalibrationReferenceShape shape, double color) {
        if (shape.Type == CalibrationReferenceShapeType.Cross) {
            DrawControlCross(img, shape.Position, (int)shape.Length, (int)shape.Width, color);
        } else {
            DrawCompassNeedle(img, shape, color);
        }
    }

    /// <summary>
    /// Draws the thirteen control points as black crosses, with the same sizing as the x01..x13
    /// reference crosses.
    /// </summary>
    private static void DrawCalibrationControlPoints(Mat img, int width, int height) {
        int size = Math.Max(12, height / 80);
        int thickness = Math.Max(3, height / 320);
        foreach (CalibrationControlPoint point in GetCalibrationControlPoints(width, height)) {
            DrawControlCross(img, point.Position, size, thickness, 0);
        }
    }

    /// <summary>
    /// Overload for single-channel images that wraps the gray level in a Scalar.
    /// </summary>
    private static void DrawControlCross(Mat img, Point center, int size, int thickness, double color) {
        DrawControlCross(img, center, size, thickness, new Scalar(color));
    }

    /// <summary>
    /// Draws two strokes through the center, each spanning 2*size pixels; the thickness widens them
    /// on both sides.
    /// </summary>
    private static void DrawControlCross(Mat img, Point center, int size, int thickness, Scalar color) {
        Imgproc.line(img,
                     new Point(center.x - size, center.y),
                     new Point(center.x + size, center.y),
                     color,
                     thickness);
        Imgproc.line(img,
                     new Point(center.x, center.y - size),
                     new Point(center.x, center.y + size),
                     color,
                     thickness);
    }

    /// <summary>
    /// Builds a rhombus whose long diagonal follows (cos, sin) of the angle and whose short
    /// diagonal follows the perpendicular (-sin, cos). Because y grows downward, a +45 needle runs
    /// from upper left to lower right. For example, center (100,100), angle 0, length 80 and width
    /// 20 give (60,100), (100,110), (140,100) and (100,90).
    /// </summary>
    private static void DrawCompassNeedle(Mat img, CalibrationReferenceShape shape, double color) {
        double rad = shape.AngleDegrees * Math.PI / 180.0;
        double cosA = Math.Cos(rad);
        double sinA = Math.Sin(rad);
        double px = -sinA;
        double py = cosA;

        double halfLength = shape.Length / 2.0;
        double halfWidth = shape.Width / 2.0;
        double cx = shape.Position.x;
        double cy = shape.Position.y;

        List<Point> points = new List<Point> {
            new Point(cx - cosA * halfLength, cy - sinA * halfLength),
            new Point(cx + px * halfWidth, cy + py * halfWidth),
            new Point(cx + cosA * halfLength, cy + sinA * halfLength),
            new Point(cx - px * halfWidth, cy - py * halfWidth)
        };

        // The corners are wrapped in a MatOfPoint for fillConvexPoly, which is released once the
        // fill is done.
        MatOfPoint polygon = new MatOfPoint();
        polygon.fromList(points);
        Imgproc.fillConvexPoly(img, polygon, new Scalar(color));
        polygon.release();
    }
}
