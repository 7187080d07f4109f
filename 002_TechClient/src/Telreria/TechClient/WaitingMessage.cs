/*
 * Animated waiting indicator: each read of Message advances a counter and returns one of 16
 * five-character frames. In them a dash bar sweeps right, blanks, sweeps back and blanks again.
 */
namespace Telreria.TechClient
{
  public class WaitingMessage
  {
    public int count = 0;
    public string Message { get
      {
        string message = "";
        // Incremented before use, so the first read gives frame 1, "--   ". KeySender reads a
        // frame every 150 ms, so a full cycle takes about 2.4 s.
        ++count;
        switch (count % 16)
        {
          case 0:
            message = "-    ";
            break;
          case 1:
            message = "--   ";
            break;
          case 2:
            message = "---  ";
            break;
          case 3:
            message = " --- ";
            break;
          case 4:
            message = "  ---";
            break;
          case 5:
            message = "   --";
            break;
          case 6:
            message = "    -";
            break;
          case 7:
            message = "     ";
            break;
          case 8:
            message = "    -";
            break;
          case 9:
            message = "   --";
            break;
          case 10:
            message = "  ---";
            break;
          case 11:
            message = " --- ";
            break;
          case 12:
            message = "---  ";
            break;
          case 13:
            message = "--   ";
            break;
          case 14:
            message = "-    ";
            break;
          case 15:
            message = "     ";
            break;
        }
        return message;
      }
    }
  }
}
