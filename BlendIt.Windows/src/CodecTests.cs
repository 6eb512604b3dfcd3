/*
 * Runs an end-to-end self-test of the Windows image codecs and the compositor. It writes fixture
 * TIFF and JPEG files into the given folder, reads them back through ImageIO, renders layer stacks
 * with Compositor, and compares pixels or sizes. Every check goes through the local Check helper,
 * which records a PASS line and rewrites self-test-results.txt after each success. The first
 * failing check throws, so the results file lists exactly the checks that passed before the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BlendIt.Core;

namespace BlendIt.Windows;

public static class CodecTests
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var lines=new List<string>();
        // Throws on failure instead of recording it, which stops the run; rewriting the whole file
        // on each pass keeps the results current if a later step crashes.
        void Check(bool value,string description)
        {
            if(!value)throw new Exception(description);
            lines.Add("PASS "+description);
            File.WriteAllLines(Path.Combine(folder,"self-test-results.txt"),lines);
        }
        var sample=Raster.Empty(64,32);
        // The pattern (i*37+113) mod 65536 gives neighbouring samples very different values and
        // wraps past 65535, so a codec that truncated to 8 bits or reordered channels would fail
        // the exact comparison.
        for(int i=0;i<sample.Pixels.Length;i++)sample.Pixels[i]=(ushort)((i*37+113)%65536);
        string tiff=Path.Combine(folder,"rgb16.tif");
        var saveEvents=new List<string>();
        ImageIO.Save(sample,tiff,false,saveEvents.Add);
        var read=ImageIO.Read(tiff);
        Check(read.Pixels.SequenceEqual(sample.Pixels),"RGB16 TIFF exact pixel round trip");
        // Verify takes no boolean result, so the following Check(true, ...) is reached only if
        // Verify returned without throwing.
        ImageIO.Verify(tiff,64,32,48);
        Check(true,"TIFF dimensions, 48-bit RGB and embedded color profile");
        Check(saveEvents.Last()=="File saved."&&saveEvents.Any(s=>s.StartsWith("Writing")),"Save progress reaches completion after verification");
        var preview=ImageIO.Display(read);
        Check(preview.IsFrozen&&preview.Format==PixelFormats.Rgb24,"Screen preview uses supported RGB24 and is frozen");
        string jpeg=Path.Combine(folder,"output.jpg");
        ImageIO.Save(sample,jpeg,true,null);ImageIO.Verify(jpeg,64,32,24);
        Check(true,"JPEG encoder, dimensions, color profile and pixel decoding");
        var encoder=new TiffBitmapEncoder{Compression=TiffCompressOption.None};
        // TIFF tag 274 is Orientation, and value 6 means a 90-degree rotation, so the stored 64x32
        // frame should read as 32x64.
        var meta=new BitmapMetadata("tiff");meta.SetQuery("/ifd/{ushort=274}",(ushort)6);
        // The stride is 64 pixels times 3 channels times 2 bytes, which is 384 bytes per row of
        // Rgb48.
        var source=BitmapSource.Create(64,32,96,96,PixelFormats.Rgb48,null,sample.Pixels,64*3*2);
        encoder.Frames.Add(BitmapFrame.Create(source,null,meta,new System.Collections.ObjectModel.ReadOnlyCollection<ColorContext>(new[]{new ColorContext(PixelFormats.Bgra32)})));
        string oriented=Path.Combine(folder,"orientation6.tif");
        using(var stream=File.Create(oriented))encoder.Save(stream);
        Check(ImageIO.Size(oriented)==(32,64),"EXIF orientation changes canvas dimensions");
        var rotated=ImageIO.Read(oriented);Check(rotated.Width==32&&rotated.Height==64,"EXIF orientation applied to decoded pixels");
        saveEvents.Clear();
        // A thrown "Expected failed save" is not a DirectoryNotFoundException, so it escapes the
        // catch and fails the run if the save wrongly succeeds.
        try{ImageIO.Save(sample,Path.Combine(folder,"missing-parent","failure.tif"),false,saveEvents.Add);throw new Exception("Expected failed save");}
        catch(DirectoryNotFoundException){Check(!saveEvents.Contains("File saved."),"Failed writes never report success");}
        // Fifty copies of the same file blended with Lighten at full opacity should reproduce the
        // source exactly, because the maximum of equal values is that value.
        var layers=Enumerable.Range(0,50).Select(i=>new Layer{Path=tiff,Name="Frame "+i,Mode=Blend.Lighten,Opacity=1}).ToArray();
        // As the later 3:2-at-192 case shows, the arguments 64, 32, 64 ask for a 64:32 canvas 64
        // pixels wide, so 64x32.
        var fifty=Compositor.Render(layers,64,32,64,ImageIO.Read);
        Check(fifty.Pixels.SequenceEqual(sample.Pixels),"Fifty-frame Lighten decoder/compositor round trip");
        string result=Path.Combine(folder,"fifty-result.tif");ImageIO.Save(fifty,result,false);
        Check(ImageIO.Read(result).Pixels.SequenceEqual(sample.Pixels),"Fifty-frame TIFF save/reopen");
        // Any file left with this prefix after the saves above would count as a leftover temporary
        // file.
        var temporaryFiles=Directory.GetFiles(folder,".BlendIt-*");
        Check(temporaryFiles.Length==0,"Temporary save files are cleaned");
        var selectionLayers=Enumerable.Range(0,3).Select(i=>new Layer{Path=tiff,Name="Selection frame "+i,Mode=i==0?Blend.Normal:Blend.Screen,Opacity=i==0?1:.55,IsBase=i==0}).ToArray();
        var selectedOnly=PreviewSelection.Capture(selectionLayers,selectionLayers.Take(2).Select(l=>l.Id),true);
        var selectedPreview=Compositor.Render(selectedOnly,64,32,64,ImageIO.Read);
        var thirdLayerPreview=Compositor.Render(selectionLayers,64,32,64,ImageIO.Read);
        Check(!selectedPreview.Pixels.SequenceEqual(thirdLayerPreview.Pixels),"Two-layer preview differs from full three-layer composite");
        // Capturing a preview selection must not clear Visible on any layer, or a later export
        // would lose layers.
        Check(selectionLayers.All(l=>l.Visible),"Preview isolation preserves all export visibility");
        string selectionResult=Path.Combine(folder,"selection-full-save.tif");
        ImageIO.Save(thirdLayerPreview,selectionResult,false);
        Check(ImageIO.Read(selectionResult).Pixels.SequenceEqual(thirdLayerPreview.Pixels),"Full visible stack TIFF round trip after preview isolation");
        var fullOnly=PreviewSelection.Capture(selectionLayers,selectionLayers.Take(2).Select(l=>l.Id),false);
        Check(Compositor.Render(fullOnly,64,32,64,ImageIO.Read).Pixels.SequenceEqual(thirdLayerPreview.Pixels),"Full preview restores all visible layers without changing the stack");
        var portraitSource=Raster.Empty(32,64);Array.Fill(portraitSource.Pixels,(ushort)40000);
        string portraitTiff=Path.Combine(folder,"portrait-fill-source.tif");
        ImageIO.Save(portraitSource,portraitTiff,false);
        var expandedLayers=new[]{
            new Layer{Path=portraitTiff,Name="Portrait",Opacity=1,Scale=3},
            new Layer{Path=portraitTiff,Name="Hidden",Visible=false}
        };
        // 3:2 at 192 pixels is a 192x128 landscape.
        var expanded=Compositor.Render(expandedLayers,3,2,192,ImageIO.Read);
        // Index 0 and index (Width-1)*3 are the first channel of the leftmost and rightmost pixels
        // in the top row, so both edges of the 192-pixel width must hold the 40000 fill.
        Check(expanded.Pixels[0]>39000&&expanded.Pixels[(expanded.Width-1)*3]>39000,"Scaled portrait reaches both landscape canvas edges with real TIFF input");
        string expandedTiff=Path.Combine(folder,"landscape-fill.tif");
        ImageIO.Save(expanded,expandedTiff,false);
        Check(ImageIO.Size(expandedTiff)==(192,128),"Saved canvas follows chosen landscape shape");
        Check(ImageIO.Read(expandedTiff).Pixels.SequenceEqual(expanded.Pixels),"Expanded canvas TIFF round trip");
        var smoothBase=Raster.Empty(64,32);var smoothUpper=Raster.Empty(64,32);
        for(int i=0;i<64*32;i++)
            for(int c=0;c<3;c++)
            {
                // Channels step by 5 percent, so the base is 35/40/45 percent and the upper layer
                // 55/60/65 percent of full scale, giving smooth fields that differ in colour.
                smoothBase.Pixels[i*3+c]=Raster.Quantum((.35+c*.05)*65535);
                smoothUpper.Pixels[i*3+c]=Raster.Quantum((.55+c*.05)*65535);
            }
        string autoBase=Path.Combine(folder,"auto-base.tif"),autoUpper=Path.Combine(folder,"auto-upper.tif");
        ImageIO.Save(smoothBase,autoBase,false);ImageIO.Save(smoothUpper,autoUpper,false);
        var autoLayers=new[]{
            new Layer{Path=autoBase,Name="Base",Opacity=1},
            new Layer{Path=autoUpper,Name="Overlay",Mode=Blend.Normal,Opacity=1}
        };
        // Covers all four combinations of the two boolean options with the same 0.2 value, and
        // each result must survive an exact TIFF round trip.
        foreach(var options in new[]{new AutoBlendOptions(false,false,.2),new AutoBlendOptions(true,false,.2),new AutoBlendOptions(false,true,.2),new AutoBlendOptions(true,true,.2)})
        {
            var autoResult=Compositor.Render(autoLayers,64,32,64,ImageIO.Read,null,default,options);
            string autoTiff=Path.Combine(folder,$"auto-{options.SoftenEdges}-{options.MatchColors}.tif");
            ImageIO.Save(autoResult,autoTiff,false);
            Check(ImageIO.Read(autoTiff).Pixels.SequenceEqual(autoResult.Pixels),$"Auto Blend TIFF round trip: soften={options.SoftenEdges}, match={options.MatchColors}");
        }
        var identity=Compositor.Render(layers,64,32,64,ImageIO.Read,null,default,new AutoBlendOptions(true,true,.2));
        // Allows one quantum of difference per sample, because the automatic options may round
        // slightly even on identical frames.
        Check(identity.Pixels.Zip(sample.Pixels).All(p=>Math.Abs(p.First-p.Second)<=1),"Fifty-frame identical Lighten stack remains stable with both automatic options");
        autoLayers[0].Scale=.75;autoLayers[1].Mode=Blend.Screen;
        var screenBase=Compositor.Render(autoLayers,64,32,64,ImageIO.Read,null,default,new AutoBlendOptions(true,false,.2),ImageIO.Size);
        var unsoftenedScreenBase=Compositor.Render(autoLayers,64,32,64,ImageIO.Read);
        // Each pair straddles an edge of the 0.75-scale base: 48 of 64 columns and 24 of 32 rows
        // centred give columns 8 to 55 and rows 4 to 27. The threshold 2621.4 is 4 percent of
        // 65535.
        foreach(var(x,y,neighbourX,neighbourY) in new[]{(8,16,7,16),(55,16,56,16),(32,4,32,3),(32,27,32,28)})
            Check(Math.Abs(screenBase.Pixels[(y*64+x)*3]-screenBase.Pixels[(neighbourY*64+neighbourX)*3])<2621.4,"Screen base boundary softened at "+x+","+y);
        // A jump above 6553.5, or 10 percent of full scale, shows the same fixture has a hard seam
        // without softening, so the softened check above is not passing trivially.
        Check(Math.Abs(unsoftenedScreenBase.Pixels[(16*64+8)*3]-unsoftenedScreenBase.Pixels[(16*64+7)*3])>6553.5,"Boundary fixture reproduces hard seam when softening is off");
        string screenBaseFile=Path.Combine(folder,"soft-boundary.tif");
        ImageIO.Save(screenBase,screenBaseFile,false);
        Check(ImageIO.Read(screenBaseFile).Pixels.SequenceEqual(screenBase.Pixels),"All-edge softening survives RGB16 TIFF save/reopen");
        foreach(int anchor in new[]{0,1})
        {
            var moving=new[]{
                new Layer{Path=autoBase,Name="Base",Opacity=1},
                new Layer{Path=autoUpper,Name="Overlay",Mode=Blend.Lighten,Opacity=.77}
            };
            // The non-anchor layer is scaled by 3 to cover the canvas, while the half-size anchor
            // is the layer that is moved, rotated and flipped, so each layer in turn gets its mask
            // tested.
            moving[1-anchor].Scale=3;moving[anchor].Scale=.5;
            moving[anchor].Rotation=27;moving[anchor].FlipX=moving[anchor].FlipY=true;
            var reference=Compositor.Render(moving,64,32,64,ImageIO.Read,null,default,new AutoBlendOptions(true,false,.2),ImageIO.Size);
            foreach(int direction in new[]{-1,1})
            {
                moving[anchor].X=moving[anchor].Y=direction*12.5;
                var shifted=Compositor.Render(moving,64,32,64,ImageIO.Read,null,default,new AutoBlendOptions(true,false,.2),ImageIO.Size);
                int difference=0;
                // The expected shift is 12.5 percent of 64, which is 8 columns, and 12.5 percent
                // of 32, which is 4 rows. Over rows 4 to 27 and columns 8 to 55, a direction of +1
                // maps (55,27) to (63,31), and -1 maps (8,4) to (0,0), so every index stays on the
                // 64x32 canvas.
                for(int y=4;y<28;y++)for(int x=8;x<56;x++)difference=Math.Max(difference,Math.Abs(reference.Pixels[(y*64+x)*3]-shifted.Pixels[((y+direction*4)*64+x+direction*8)*3]));
                // The tolerance 2*65535/1000 is about 131 quanta, or 0.2 percent of full scale.
                Check(difference<2*65535.0/1000,$"Moved/rotated/flipped layer {anchor} keeps aligned mask, direction {direction}");
                string movedFile=Path.Combine(folder,$"moved-{anchor}-{direction}.tif");
                ImageIO.Save(shifted,movedFile,false);
                Check(ImageIO.Read(movedFile).Pixels.SequenceEqual(shifted.Pixels),"Moved layer feather survives RGB16 save/reopen "+anchor+","+direction);
            }
        }
        // The count is taken before the summary line is added, so it counts only PASS lines.
        lines.Add($"Passed {lines.Count} Windows codec/integration checks.");
        File.WriteAllLines(Path.Combine(folder,"self-test-results.txt"),lines);
        Console.WriteLine(string.Join(Environment.NewLine,lines));
    }
}
