/*
 * Checks Read's byte limit, token persistence through Save, Restore and Forget, and Address's
 * refusal of anything but a rooted path.
 */
using System;
using System.IO;
using Xunit;

public class ClientTests {
 [Fact]
 public void ReadPassesExactlyTheLimit() {
  Assert.Equal(10000, Client.Read(new MemoryStream(new byte[10000]), 10000).Length);
  Assert.Throws<InvalidDataException>(() => Client.Read(new MemoryStream(new byte[10001]), 10000));
 }

 [Fact]
 public void SavedTokenComesBackUntilForgotten() {
  Client.Save("xdev_first");
  Client.Save("xdev_second");
  Assert.Equal("xdev_second", Client.Restore());
  Client.Forget();
  Assert.Null(Client.Restore());
 }

 [Fact]
 public void AddressAcceptsOnlyPathsOnTheOrigin() {
  Assert.Equal(new Uri(new Uri(Client.Origin), "/register?from=client"), Client.Address("/register?from=client"));
  // Protocol-relative, backslash, relative, absolute and null inputs must all give null.
  foreach (var path in new[] { "//other.example/register", "/\\other.example", "/share\\x", "register", "https://other.example/", null }) Assert.Null(Client.Address(path));
 }
}
