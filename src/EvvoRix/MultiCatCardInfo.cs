/*
 * Splits a long bibliographic string into display parts for paging. aBiblio[0] always holds the
 * whole input string, and any parts produced by ParseBiblio follow it. currentLevel selects an
 * entry and is clamped to the last index when it is too large.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix {
  public class MultiCatCardInfo {
    public int currentLevel = 0;
    public List<string> aBiblio = new List<string>();
    public int maxSize = 500;
    public int maxIndent = 100;

    public MultiCatCardInfo() {
    }

    public MultiCatCardInfo(string str, int mSize = 500, int mIndent = 100, int curLevel = 0) {
      maxSize = mSize;
      maxIndent = mIndent;
      ParseBiblio(str);
      // For example, with one entry and curLevel 3, currentLevel becomes 0.
      if (curLevel >= aBiblio.Count())
        curLevel = aBiblio.Count()-1;
      currentLevel = curLevel;
    }

    // разбить вывод на части по maxSize знаков так, чтобы разрыв был не ближе maxSize - maxIndent знаков от начала части
    public void ParseBiblio(string str) {

      char[] splitter = {
				' '
			};
      aBiblio = new List<string>();
      aBiblio.Add(str);
      // No split happens when the text fits, or when maxIndent is at least maxSize, because the
      // break threshold would then be zero or below.
      if (str.Length <= maxSize || maxIndent >= maxSize)
        return;
      int defaultIndent = maxSize - maxIndent;
      // Separators are tried in list order, so an earlier one found at or past the threshold wins
      // over a later one that sits further right.
      List<string> lctrl = tt.ToList(". - |\r\n|.|,| |", "|"); // в порядке обращения !

      while (str.Length > maxSize) {
        string str1 = str.Substring(0, maxSize);
        int i1;
        foreach (string ctrl in lctrl) {
          i1 = str1.LastIndexOf(ctrl);
          // With the defaults, maxSize 500 and maxIndent 100 give a threshold of 400, so a
          // separator's last occurrence in the first 500 characters must start at index 400 or
          // later.
          if (i1 >= defaultIndent) {
            // A multi-character separator is dropped between parts, while a single character stays
            // at the end of the current part.
            if (ctrl.Length > 1) {
              aBiblio.Add(str.Substring(0, i1).Trim(splitter));
              str = str.Substring(i1 + ctrl.Length).Trim(splitter);
            } else {
              aBiblio.Add(str.Substring(0, (i1 + 1)).Trim(splitter));
              str = str.Substring((i1 + 1)).Trim(splitter);
            }
            break;
          }
        }
        // The check detects that no separator cut was made. The part is then hard-cut at maxSize
        // so the loop still shortens str.
        if (tt.Starts(str, str1)) {
          // разделитель не найден, чтобы не попасть в вечный цикл, обрезаем по короткому
          aBiblio.Add(str1.Trim(splitter));
          str = str.Substring(maxSize).Trim(splitter);
        }
      }
      if (str.Length > 0)
        aBiblio.Add(str.Trim(splitter));
    }
  }
}
