namespace NeoZip.Tests;
public class Smoke { [Fact] public void Runs() { } }
