using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using Cyvitix.Base;
using Xunit;

namespace Cyvitix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HexConvertsBothWays()
        {
            byte[] bytes = { 0x0A, 0xFF, 0x00, 0x9C };

            // Output is upper-case with no separators.
            Assert.Equal("0AFF009C", Utils.ByteArrayToString(bytes));
            Assert.Equal(bytes, Utils.StringToByteArray("0AFF009C"));
            // Lower-case digits are accepted, and dashes are skipped even when doubled or
            // trailing.
            Assert.Equal(bytes, Utils.HexStringToByteArray("0A-ff--00-9C-"));
        }

        [Fact]
        public void CyvitixUriIsBuiltAndParsedBack()
        {
            string uri = CyvitixURI.CreateCyvitixUri("photos", "bob", "/albums/2024", "img1");
            // Service and account form the authority as "service:account", followed by the path
            // and then the item id.
            Assert.Equal("cyvitix://photos:bob/albums/2024/img1", uri);

            CyvitixURI parsed = new CyvitixURI(uri);
            Assert.True(parsed.IsValidUri);
            Assert.Equal("photos", parsed.Service);
            Assert.Equal("bob", parsed.Account);
            // The path comes back without its leading slash and with a trailing slash.
            Assert.Equal("albums/2024/", parsed.Path);
            Assert.Equal("img1", parsed.ItemID);

            // A scheme other than cyvitix, an empty service, or an empty account each make the URI
            // invalid.
            Assert.False(new CyvitixURI("http://photos:bob/img1").IsValidUri);
            Assert.False(new CyvitixURI("cyvitix://:bob/img1").IsValidUri);
            Assert.False(new CyvitixURI("cyvitix://photos:/img1").IsValidUri);
        }

        [Fact]
        public void FloatingPointRounding()
        {
            // Rounds toward positive infinity: 2.1 gives 3 and -2.9 gives -2.
            Assert.Equal(3, FloatingPointUtils.DoubleToInt32(2.1));
            Assert.Equal(-2, FloatingPointUtils.DoubleToInt32(-2.9));
            // The tolerance is inclusive, so a difference of exactly 0.5 counts as equivalent.
            Assert.True(FloatingPointUtils.IsEquivalent(1.0, 1.5, 0.5));
            Assert.False(FloatingPointUtils.IsEquivalent(1.0, 1.5001, 0.5));
            Assert.Equal(1.235, FloatingPointUtils.RoundToMils(1.2345, true, 5));
            Assert.Equal(1.230, FloatingPointUtils.RoundToMils(1.2345, false, 5));
        }

        [Fact]
        public void ObservableStackPopsInReverseOrder()
        {
            ObservableStack<string> stack = new ObservableStack<string>();
            stack.Push("a");
            stack.Push("b");

            Assert.Equal("b", stack.Peek());
            Assert.Equal("b", stack.Pop());
            Assert.Equal("a", stack.Pop());
            // On an empty stack, Pop and Peek give null rather than throwing.
            Assert.Null(stack.Pop());
            Assert.Null(stack.Peek());
        }

        [Fact]
        public void KeysAreClassified()
        {
            Assert.True(KeyUtils.IsTextEditingKey(Key.Back));
            Assert.True(KeyUtils.IsMovementKey(Key.PageDown));
            Assert.True(KeyUtils.IsActionKey(Key.Enter));
            Assert.True(KeyUtils.IsMediaKey(Key.VolumeUp));
            Assert.True(KeyUtils.IsBrowserKey(Key.BrowserBack));
            Assert.True(KeyUtils.IsApplicationKey(Key.LaunchMail));
            Assert.True(KeyUtils.IsMathKey(Key.Multiply));
            Assert.True(KeyUtils.IsSystemKey(Key.LeftShift));
            Assert.True(KeyUtils.IsAlpha(Key.Q));

            Assert.False(KeyUtils.IsTextEditingKey(Key.A));
            Assert.False(KeyUtils.IsMovementKey(Key.Tab));
            Assert.False(KeyUtils.IsActionKey(Key.Space));
            // BrowserStop is only a browser key and Play only a media key, so these two groups do
            // not overlap.
            Assert.False(KeyUtils.IsMediaKey(Key.BrowserStop));
            Assert.False(KeyUtils.IsBrowserKey(Key.Play));
            Assert.False(KeyUtils.IsApplicationKey(Key.LWin));
            Assert.False(KeyUtils.IsMathKey(Key.OemMinus));
            // Escape is not a system key, while LeftShift is.
            Assert.False(KeyUtils.IsSystemKey(Key.Escape));
            Assert.False(KeyUtils.IsAlpha(Key.D1));
        }

        [Fact]
        public void PaperSizeNamesLoseTheirPrefix()
        {
            // Friendly names keep a trailing space, and unknown names give null.
            Assert.Equal("A4 ", Utils.GetFriendlyPaperSizeName("ISOA4"));
            Assert.Equal("#10 Envelope ", Utils.GetFriendlyPaperSizeName("NorthAmericaNumber10Envelope"));
            Assert.Null(Utils.GetFriendlyPaperSizeName("NoSuchPaper"));
        }

        [Fact]
        public void MedianOfOddEvenAndEmptyLists()
        {
            Assert.Equal(3, Utils.GetMedian(new List<int> { 5, 1, 3 }));
            // An even-length int list gives 1 for {2, 1}, while the double list gives the mean,
            // 1.5.
            Assert.Equal(1, Utils.GetMedian(new List<int> { 2, 1 }));
            Assert.Equal(2.0, Utils.GetMedian(new List<double> { 3.0, 1.0, 2.0 }));
            Assert.Equal(1.5, Utils.GetMedian(new List<double> { 2.0, 1.0 }));
            // An empty list throws InvalidDataException rather than returning a default.
            Assert.Throws<InvalidDataException>(() => Utils.GetMedian(new List<int>()));
            Assert.Throws<InvalidDataException>(() => Utils.GetMedian(new List<double>()));
        }

        [Fact]
        public void DeleteDirAndDeleteFileRemoveFromDisk()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "top.txt"), "x");
            File.WriteAllText(Path.Combine(root, "a", "b", "deep.txt"), "x");
            string single = Path.GetTempFileName();

            // DeleteDir must remove nested folders together with the files inside them.
            Utils.DeleteDir(root);
            Utils.DeleteFile(single);

            Assert.False(Directory.Exists(root));
            Assert.False(File.Exists(single));
        }
    }
}
