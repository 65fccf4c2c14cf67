/*
 * Checks the Serializer types: CMemory grows past its first block and reads back what was written,
 * a read past the end returns only what is left, and CArchive carries values through a file.
 */
using System.IO;
using Serializer;
using Xunit;

namespace AudioIO.Tests
{
	public class SerializerTests
	{
		[Fact]
		public unsafe void CMemoryGrowsPastItsFirstBlock()
		{
			byte[] written= new byte[3000];
			byte[] read= new byte[3000];
			// i * 7 wraps when cast to byte: i = 40 gives 280, stored as 24.
			for (int i= 0; i < written.Length; i++) written[i]= (byte)(i * 7);
			using (CMemory memory= new CMemory())
			{
				fixed (byte* p= written) memory.write(p, written.Length);
				Assert.Equal(3000, memory.length);
				// Writing leaves the position at the end, so it is moved back to 0 before reading.
				memory.position= 0;
				fixed (byte* p= read) Assert.Equal(3000, memory.read(p, read.Length));
			}
			Assert.Equal(written, read);
		}

		[Fact]
		public unsafe void ValuesGoThroughAFileAndBack()
		{
			string path= Path.GetTempFileName();
			int number= 123456;
			double value= 2.5;
			int numberRead= 0;
			double valueRead= 0;
			using (CArchive archive= new CArchive())
			{
				Assert.True(archive.open(path, true));
				archive.write(&number, sizeof(int));
				archive.write(&value, sizeof(double));
				archive.close();
			}
			using (CArchive archive= new CArchive())
			{
				Assert.True(archive.open(path, false));
				Assert.Equal(sizeof(int), archive.read(&numberRead, sizeof(int)));
				Assert.Equal(sizeof(double), archive.read(&valueRead, sizeof(double)));
				archive.close();
			}
			File.Delete(path);
			Assert.Equal(number, numberRead);
			Assert.Equal(value, valueRead);
		}

		[Fact]
		public unsafe void AReadPastTheEndReturnsTheShorterCount()
		{
			byte[] buffer= new byte[16];
			using (CMemory memory= new CMemory())
			{
				fixed (byte* p= buffer)
				{
					memory.write(p, 10);
					memory.position= 4;
					// Of the 10 bytes written, 6 remain after position 4, so asking for 16 returns
					// 6. A second read starts at the end and returns 0.
					Assert.Equal(6, memory.read(p, 16));
					Assert.Equal(0, memory.read(p, 16));
				}
			}
		}
	}
}
