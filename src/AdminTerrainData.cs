/*
 * Removes terrain modifications inside a circle from a serialized tile record and checks building
 * footprints before such a reset. Reset reads a version, a modify count, 16 skipped bytes, then
 * height samples of 8 bytes and paint samples of 16 bytes, each led by a presence flag. It clears
 * samples inside the circle and writes a new record with the count raised by one and the reset's
 * center and radius in place of the skipped bytes. AdminTerrainOwnership rejects a reset whose
 * circle touches another character's pieces unless admin is set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValheimAdminTool
{
  internal static class AdminTerrainData
  {
    internal const int MaximumRadius = 50;

    internal static byte[] Reset(byte[] data,float tileX,float tileZ,float tileSize,float x,float y,float z,
      int radius,out int changes,int expectedWidth=0)
    {
      // Any non-finite input, a non-positive tile size or a radius outside 1 to 50 throws the same
      // exception, named after radius.
      if(radius<1||radius>MaximumRadius||!Finite(tileSize)||tileSize<=0||!Finite(tileX)||!Finite(tileZ)||
        !Finite(x)||!Finite(y)||!Finite(z))throw new ArgumentOutOfRangeException(nameof(radius));
      using(BinaryReader reader=new(new MemoryStream(data,false)))
      {
        int version=reader.ReadInt32();
        if(version!=1)throw new InvalidDataException("Unsupported terrain data version.");
        int modifyCount=reader.ReadInt32();
        // These 16 input bytes are not carried over; the rewritten record stores x, y, z and
        // radius there.
        reader.ReadBytes(16);
        byte[][] height=ReadSamples(reader,8);
        // Heights must form a square grid of at least 3 by 3; for example, 4225 samples give
        // length 65 and width 64, which must match expectedWidth when one is given.
        int length=(int)Math.Sqrt(height.Length);
        if(length<3||length*length!=height.Length||(expectedWidth>0&&length!=expectedWidth+1))
          throw new InvalidDataException("Invalid terrain grid.");
        int width=length-1;
        byte[][] paint=ReadSamples(reader,16);
        // Paint stored per cell is expanded to one entry per grid point. For example, with width 2
        // the nine points take cells 0,1,1 then 2,3,3 then 2,3,3, so the last column and row reuse
        // their neighbour.
        if(paint.Length==width*width){
          byte[][] expandedPaint=new byte[height.Length][];
          for(int index=0;index<expandedPaint.Length;index++){
            int row=index/length,nextRow=(index+1)/length;
            int column=index-row;
            if(row==width)column-=width;
            if(index>0&&(index-row)%width==0&&(index+1-nextRow)%width==0)column--;
            expandedPaint[index]=paint[column];
          }
          paint=expandedPaint;
        }else if(paint.Length!=height.Length)
          throw new InvalidDataException("Unexpected terrain data layout.");
        // Trailing bytes after both sample lists make the record invalid.
        if(reader.BaseStream.Position!=data.Length)throw new InvalidDataException("Unexpected terrain data layout.");

        changes=0;
        // Sample positions are offsets from the tile center; for example, with tileSize 64 and
        // width 64, step is 1 and column 0 lies 32 units below tileX.
        float step=tileSize/width;
        for(int sample=0;sample<height.Length;sample++)
        {
          float sampleX=tileX+((sample%length)-width/2)*step;
          float sampleZ=tileZ+((sample/length)-width/2)*step;
          if(height[sample]!=null&&Inside(sampleX-x,sampleZ-z,radius)){height[sample]=null;changes++;}
          // Paint is tested half a step lower in x and z than the height point of the same index.
          if(paint[sample]!=null&&Inside(sampleX-step*.5f-x,sampleZ-step*.5f-z,radius)){paint[sample]=null;changes++;}
        }
        // With nothing cleared, the original array is returned unchanged.
        if(changes==0)return data;
        using(MemoryStream stream=new())
        using(BinaryWriter writer=new(stream))
        {
          writer.Write(version);
          writer.Write(modifyCount+1);
          writer.Write(x);writer.Write(y);writer.Write(z);writer.Write((float)radius);
          WriteSamples(writer,height);
          WriteSamples(writer,paint);
          return stream.ToArray();
        }
      }
    }

    private static byte[][] ReadSamples(BinaryReader reader,int bytes)
    {
      int count=reader.ReadInt32();
      // The cap of 66049 is 257 squared; a count below 1 is also rejected.
      if(count<1||count>66049)
        throw new InvalidDataException("Invalid terrain sample count.");
      byte[][] samples=new byte[count][];
      for(int index=0;index<count;index++)
      {
        byte flag=reader.ReadByte();
        if(flag>1)throw new InvalidDataException("Invalid terrain sample flag.");
        // Flag 1 means a present sample of exactly the given byte count, and a short read throws.
        if(flag!=0){samples[index]=reader.ReadBytes(bytes);if(samples[index].Length!=bytes)throw new EndOfStreamException();}
      }
      return samples;
    }
    private static void WriteSamples(BinaryWriter writer,byte[][] samples)
    {
      writer.Write(samples.Length);
      foreach(byte[] sample in samples){writer.Write(sample!=null);if(sample!=null)writer.Write(sample);}
    }
    internal static bool Inside(float x,float z,float radius){return x*x+z*z<=radius*radius;}
    internal static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
  }

  /// <summary>
  /// Axis-aligned rectangle of a building piece and its creator ID, with 0 treated as unknown.
  /// </summary>
  internal readonly struct AdminTerrainFootprint
  {
    internal readonly float MinX,MaxX,MinZ,MaxZ;
    internal readonly long Creator;
    internal AdminTerrainFootprint(float minX,float maxX,float minZ,float maxZ,long creator)
    {MinX=minX;MaxX=maxX;MinZ=minZ;MaxZ=maxZ;Creator=creator;}
  }

  internal static class AdminTerrainOwnership
  {
    /// <summary>
    /// Invalid footprint data throws, so a reset is cancelled instead of skipping the piece. A
    /// center inside the rectangle gives a distance of 0; for x 10 to 20 and center x 25, dx is 5.
    /// </summary>
    internal static bool Intersects(float minX,float maxX,float minZ,float maxZ,float x,float z,float radius)
    {
      if(!AdminTerrainData.Finite(minX)||!AdminTerrainData.Finite(maxX)||!AdminTerrainData.Finite(minZ)||
        !AdminTerrainData.Finite(maxZ)||minX>maxX||minZ>maxZ)
        throw new InvalidOperationException("Building footprint data is invalid; reset cancelled.");
      // Distance from the reset centre to the piece's footprint rectangle.
      float dx=Math.Max(minX-x,Math.Max(0,x-maxX));
      float dz=Math.Max(minZ-z,Math.Max(0,z-maxZ));
      return AdminTerrainData.Inside(dx,dz,radius);
    }

    internal static void Validate(IEnumerable<AdminTerrainFootprint> pieces,long character,bool admin,float x,float z,int radius)
    {
      if(character==0)throw new InvalidOperationException("Your character ID is not ready; reset cancelled.");
      foreach(AdminTerrainFootprint piece in pieces)
      {
        // Intersects runs before the admin check, so invalid footprints cancel the reset even for
        // admins, while an admin skips the ownership checks.
        if(!Intersects(piece.MinX,piece.MaxX,piece.MinZ,piece.MaxZ,x,z,radius)||admin)continue;
        if(piece.Creator==0)throw new InvalidOperationException("A building piece in this area has an unknown builder. Admin permission required.");
        if(piece.Creator!=character)throw new InvalidOperationException("Another character's building pieces are in this area. Admin permission required.");
      }
    }
  }
}
