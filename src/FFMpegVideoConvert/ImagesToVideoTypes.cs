/*
 * Declares the choices a slideshow is built from: the transition into each picture for two script
 * writers, the pan or zoom on a picture, what lies behind the pictures, and how a background
 * picture is laid out. Every enum here uses the default numbering, so its first member is 0 and is
 * the value of any field left unset, and each later member is one more than the one before it.
 */
namespace FFMpegVideoConvert
{
    /// <summary>
    /// The transition into one picture of a slideshow written by InfoImagesToVideo.ImagesToVideoAVS;
    /// each value but None names an FFTrans... function of the ImageTrans.avs script.
    /// </summary>
    public enum ImageEffect
    {
        /// <summary>
        /// Numbered 0 to 32 in declaration order, e.g. TransAccord is 1 and TransWeaveHOR is 32;
        /// inserting or moving a name shifts the number of every name after it, so any stored or
        /// cast int would then pick a different transition.
        /// </summary>
        None, TransAccord, TransBubbles, TransCentral, TransCentralTurn, TransCrumple,
        TransCrumpleClose, TransDisco, TransDoor, TransDoorClose, TransFlipPage, TransFlipPageDown,
        TransFunnel, TransFunnelUp, TransMarbles, TransPeel, TransPeelDown, TransPush, TransRipple,
        TransRippleNW, TransScratch, TransScratchMerge, TransShuffle, TransSlantRollIn,
        TransSlideIn, TransSlideInSW, TransSwing, TransVenetianBlinds, TransVenetianBlindsHOR,
        TransVenetianBlindsCheq, TransVenetianBlindsDiam, TransWeave, TransWeaveHOR
    }

    /// <summary>
    /// The transition into one picture of a slideshow written by InfoImagesToVideo.ImagesToVideoAVS1:
    /// the variants (direction, turn, corner, doors) of the FFTrans... functions.
    /// </summary>
    public enum ImageEffect1
    {
        /// <summary>
        /// A name shared with ImageEffect does not share its number: TransCrumple is 5 in
        /// ImageEffect but 17 here, so converting between the two enums has to go by name, since a
        /// plain cast pairs the numbers.
        /// </summary>
        None, TransAccordSingleCloseVert, TransAccordSingleCloseHor, TransAccordSingleOpenHor,
        TransAccordSingleOpenVert, TransAccordTwinsCloseHor, TransAccordTwinsCloseVert,
        TransAccordTwinsOpenHor, TransAccordTwinsOpenVert, TransBubblesStatic, TransBubblesDynamic,
        TransCentralEmerge, TransCentralTurnClockwise, TransCentralTurnAnticlockwise,
        TransCentralDisappear, TransCentralTurnClockwiseDisappear,
        TransCentralTurnAnticlockwiseDisappear, TransCrumple, TransCrumpleClose, TransDiscoEmerge,
        TransDiscoClockwiseEmerge, TransDiscoAnticlockwiseEmerge, TransDiscoDisappear,
        TransDiscoClockwiseDisappear, TransDiscoAnticlockwiseDisappear, TransDoor, TransDoorClose,
        TransFlipPageRight, TransFlipPageDown, TransFlipPageLeft, TransFlipPageUp, TransHFlipNoTurn,
        TransHFlipTurnAnticlockwise, TransHFlipTurnClockwise, TransVFlipNoTurn,
        TransVFlipTurnAnticlockwise, TransVFlipTurnClockwise, TransFunnelRight, TransFunnelLeft,
        TransFunnelDown, TransFunnelUp, TransMarbles, TransPaintFence, TransPaintBricks,
        TransPaintStrokes, TransPaintRings, TransPeelRight, TransPeelLeft, TransPeelDown,
        TransPeelUp, TransPushLeft, TransPushRight, TransPushDown, TransPushUp, TransRippleCenter,
        TransRippleEast, TransRippleWest, TransRippleNorth, TransRippleSouth, TransRippleNE,
        TransRippleSE, TransRippleSW, TransRippleNW, TransScratchRain, TransScratchMerge,
        TransScratchDust, TransScratchFount, TransScratchHline, TransScratchLaser,
        TransScratchOring, TransScratchVline, TransShuffleUp, TransShuffleDown, TransShuffleLeft,
        TransShuffleRight, TransSlantRollInSE, TransSlantRollInNE, TransSlantRollInNW,
        TransSlantRollInSW, TransSlantRollOutSE, TransSlantRollOutNE, TransSlantRollOutNW,
        TransSlantRollOutSW, TransSlantWipeSE, TransSlantWipeNE, TransSlantWipeNW, TransSlantWipeSW,
        TransSlideInNorth, TransSlideInSouth, TransSlideInEast, TransSlideInWest, TransSlideInNW,
        TransSlideInSW, TransSlideInNE, TransSlideInSE, TransSlideInCenter, TransSlideOutNorth,
        TransSlideOutSouth, TransSlideOutEast, TransSlideOutWest, TransSlideOutNW, TransSlideOutSW,
        TransSlideOutNE, TransSlideOutSE, TransSlideOutCenter, TransSpriteDown, TransSpriteUp,
        /// <summary>
        /// The swing transitions come in one, two and four doors, each at four corners and each
        /// corner with a ReDir twin, first swinging in and then out: 48 names in all, in that fixed
        /// order.
        /// </summary>
        TransSpriteLeft, TransSpriteRight, TransSwingInOneDoorFirstCorner,
        TransSwingInOneDoorFirstCornerReDir, TransSwingInOneDoorSecondCorner,
        TransSwingInOneDoorSecondCornerReDir, TransSwingInOneDoorThirdCorner,
        TransSwingInOneDoorThirdCornerReDir, TransSwingInOneDoorFourthCorner,
        TransSwingInOneDoorFourthCornerReDir, TransSwingInTwoDoorsFirstCorner,
        TransSwingInTwoDoorsFirstCornerReDir, TransSwingInTwoDoorsSecondCorner,
        TransSwingInTwoDoorsSecondCornerReDir, TransSwingInTwoDoorsThirdCorner,
        TransSwingInTwoDoorsThirdCornerReDir, TransSwingInTwoDoorsFourthCorner,
        TransSwingInTwoDoorsFourthCornerReDir, TransSwingInFourDoorsFirstCorner,
        TransSwingInFourDoorsFirstCornerReDir, TransSwingInFourDoorsSecondCorner,
        TransSwingInFourDoorsSecondCornerReDir, TransSwingInfourDoorsThirdCorner,
        TransSwingInfourDoorsThirdCornerReDir, TransSwingInFourDoorsFourthCorner,
        TransSwingInFourDoorsFourthCornerReDir, TransSwingOutOneDoorFirstCorner,
        TransSwingOutOneDoorFirstCornerReDir, TransSwingOutOneDoorSecondCorner,
        TransSwingOutOneDoorSecondCornerReDir, TransSwingOutOneDoorThirdCorner,
        TransSwingOutOneDoorThirdCornerReDir, TransSwingOutOneDoorFourthCorner,
        TransSwingOutOneDoorFourthCornerReDir, TransSwingOutTwoDoorsFirstCorner,
        TransSwingOutTwoDoorsFirstCornerReDir, TransSwingOutTwoDoorsSecondCorner,
        TransSwingOutTwoDoorsSecondCornerReDir, TransSwingOutTwoDoorsThirdCorner,
        TransSwingOutTwoDoorsThirdCornerReDir, TransSwingOutTwoDoorsFourthCorner,
        TransSwingOutTwoDoorsFourthCornerReDir, TransSwingOutFourDoorsFirstCorner,
        TransSwingOutFourDoorsFirstCornerReDir, TransSwingOutFourDoorsSecondCorner,
        TransSwingOutFourDoorsSecondCornerReDir, TransSwingOutfourDoorsThirdCorner,
        TransSwingOutfourDoorsThirdCornerReDir, TransSwingOutFourDoorsFourthCorner,
        TransSwingOutFourDoorsFourthCornerReDir, TransSwirlClock, TransSwirlAntiClock,
        TransVenetianBlinds, TransVenetianBlindsHOR, TransVenetianBlindsCheq,
        TransVenetianBlindsDiam, TransWeave, TransWeaveHOR, TransWeaveJigsawPuzzle
    }

    /// <summary>
    /// The pan or zoom (KenBurnsEffect) laid on one picture by InfoImagesToVideo.ImagesToVideoAVS1.
    /// </summary>
    public enum LenPanZoom
    {
        /// <summary>
        /// None is 0, so a picture whose field was never set gets neither a pan nor a zoom.
        /// </summary>
        None,
        PanDown,
        PanUp,
        PanLeft,
        PanRight,
        PanLeftDown,
        PanLeftUp,
        PanRightDown,
        PanRightUp,
        /// <summary>
        /// The eight pans take 1 to 8, so ZoomIn is 9 and ZoomOut is 10; a range test such as value
        /// &gt;= ZoomIn picks out only the zooms for as long as they stay last.
        /// </summary>
        ZoomIn,
        ZoomOut
    }

    /// <summary>
    /// What lies behind the pictures of a slideshow: a blurred copy of each picture, one colour
    /// (Back_Color) or a picture (BackImage_Path).
    /// </summary>
    public enum MVBackgroudType
    {
        /// <summary>
        /// BlurImage is 0, so it is the background of any settings whose type was never chosen.
        /// </summary>
        BlurImage,
        PureColor,
        BackgroudImage
    }

    /// <summary>
    /// How a background picture covers the frame: tiled (Title), filled, or stretched.
    /// </summary>
    public enum MVBackImageLayout
    {
        /// <summary>
        /// Title is 0 and so the layout of any unset field; Fill is 1 and Streching is 2.
        /// </summary>
        Title,
        Fill,
        Streching
    }
}
