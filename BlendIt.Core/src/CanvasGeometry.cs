/*
 * Works out output canvas dimensions from the source size, a fixed shape, or the preview extent.
 */
using System;
namespace BlendIt.Core;
public enum CanvasShape{Preview,Original,Landscape,Square,Portrait}
/// <summary>
/// Fixed shapes return small pairs such as (3,2), not pixel counts; Preview 1.5 by 1 gives
/// (150,100), and otherwise falls back to (3,2).
/// </summary>
public static class CanvasGeometry{public static (int Width,int Height) Size(int sourceWidth,int sourceHeight,CanvasShape shape,double previewWidth,double previewHeight)=>shape switch{CanvasShape.Original=>(sourceWidth,sourceHeight),CanvasShape.Landscape=>(3,2),CanvasShape.Square=>(1,1),CanvasShape.Portrait=>(2,3),_=>previewWidth>0&&previewHeight>0?((int)Math.Round(previewWidth*100),(int)Math.Round(previewHeight*100)):(3,2)};}
