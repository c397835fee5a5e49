/*
 * Turns several strings of outline path data into one GDI+ shape. Parse walks each string with the
 * nested Reader, which hands out command letters and numbers from a shared cursor, and builds a
 * GraphicsPath of lines and Bézier curves. Transform reads the matching translate-and-scale string
 * into a Matrix. Create pairs each entry of Paths with the same index of Transforms, then parses,
 * moves and scales each piece before appending it to a single path. The caller owns that path and
 * must dispose it, and any malformed string raises FormatException instead of returning a shape.
 */
using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

internal static class SetupStackedLogo
{
    internal const string ViewBox = "0 0 460 390";
    internal const string Path0 = "M120 0V38C120 46 118 49 109 53L48 79C33 85 30 90 32 96C10 90 0 81 0 68C0 54 12 44 29 37Z";
    internal const string Path1 = "M0 79C5 89 16 94 32 100L76 117C80 119 80 122 80 126V146L28 126C8 118 0 102 0 79Z";
    internal const string Path2 = "M88 66L133 82C152 89 160 99 160 119V146C155 135 143 130 128 124L92 111C89 110 88 108 88 104Z";
    internal const string Path3 = "M128 129C150 137 160 147 155 160C152 170 141 177 130 182L36 210V177C36 169 39 165 47 161L110 135C122 130 128 124 128 118Z";
    internal const string Path4 = "M0 71 L83.9 71 L83.9 81.8 L0 81.8 Z M34.8 50.4 L48.1 50.4 L48.1 73.9 L34.8 73.9 Z M34.4 5.2 L46 5.2 L46 11.9 C46 15.833 45.45 19.633 44.35 23.3 C43.25 26.967 41.617 30.433 39.45 33.7 C37.283 36.967 34.633 39.917 31.5 42.55 C28.367 45.183 24.783 47.433 20.75 49.3 C16.717 51.167 12.267 52.533 7.4 53.4 L1.9 42.3 C6.167 41.633 10 40.567 13.4 39.1 C16.8 37.633 19.817 35.883 22.45 33.85 C25.083 31.817 27.283 29.583 29.05 27.15 C30.817 24.717 32.15 22.2 33.05 19.6 C33.95 17 34.4 14.433 34.4 11.9 Z M36.9 5.2 L48.6 5.2 L48.6 11.9 C48.6 14.5 49.05 17.1 49.95 19.7 C50.85 22.3 52.183 24.8 53.95 27.2 C55.717 29.6 57.9 31.817 60.5 33.85 C63.1 35.883 66.117 37.633 69.55 39.1 C72.983 40.567 76.8 41.633 81 42.3 L75.5 53.4 C70.633 52.467 66.2 51.083 62.2 49.25 C58.2 47.417 54.633 45.2 51.5 42.6 C48.367 40 45.717 37.083 43.55 33.85 C41.383 30.617 39.733 27.15 38.6 23.45 C37.467 19.75 36.9 15.9 36.9 11.9 Z M158.592 0 L171.192 0 L171.192 92.6 L158.592 92.6 Z M146.792 34.9 L162.192 34.9 L162.192 45.6 L146.792 45.6 Z M119.192 11.4 L131.992 11.4 C131.992 17.933 131.442 24.133 130.342 30 C129.242 35.867 127.426 41.417 124.892 46.65 C122.359 51.883 118.942 56.75 114.642 61.25 C110.342 65.75 104.959 69.9 98.492 73.7 L90.792 64.4 C97.792 60.267 103.376 55.717 107.542 50.75 C111.709 45.783 114.692 40.283 116.492 34.25 C118.292 28.217 119.192 21.5 119.192 14.1 Z M95.392 11.4 L123.092 11.4 L123.092 22 L95.392 22 Z M137.992 2.4 L150.492 2.4 L150.492 88.6 L137.992 88.6 Z M193.384 39.9 L258.984 39.9 L258.884 50.4 L193.384 50.5 Z M184.084 71.6 L267.884 71.6 L267.784 82.2 L183.984 82.3 Z M219.284 46.2 L232.484 46.2 L232.484 74.6 L219.184 74.6 Z M193.384 7.1 L206.684 7.1 L206.684 44.5 L193.384 44.5 Z M285.877 47.8 L350.877 47.7 L350.877 58.1 L285.777 58.2 Z M276.077 71.3 L359.877 71.3 L359.777 82 L275.977 82.1 Z M285.877 6.8 L350.177 6.8 L350.077 17.4 L299.277 17.4 L299.277 50.7 L285.777 50.6 Z M295.177 27.2 L348.077 27.2 L347.977 37.4 L295.177 37.5 Z";
    internal const string Path5 = "M0 62.988 L0 54.395 C4.362 57.617 9.163 59.229 14.404 59.229 C21.436 59.229 24.951 56.885 24.951 52.197 C24.951 50.863 24.65 49.731 24.048 48.804 C23.446 47.876 22.632 47.054 21.606 46.338 C20.581 45.622 19.377 44.979 17.993 44.409 C16.61 43.84 15.12 43.245 13.525 42.627 C11.312 41.748 9.367 40.861 7.69 39.966 C6.014 39.071 4.614 38.062 3.491 36.938 C2.368 35.815 1.522 34.538 0.952 33.105 C0.382 31.673 0.098 29.997 0.098 28.076 C0.098 25.732 0.635 23.657 1.709 21.851 C2.783 20.044 4.215 18.53 6.006 17.31 C7.796 16.089 9.839 15.169 12.134 14.551 C14.429 13.932 16.797 13.623 19.238 13.623 C23.568 13.623 27.441 14.372 30.859 15.869 L30.859 23.975 C27.181 21.566 22.949 20.361 18.164 20.361 C16.667 20.361 15.316 20.532 14.111 20.874 C12.907 21.216 11.873 21.696 11.011 22.314 C10.148 22.933 9.481 23.674 9.009 24.536 C8.537 25.399 8.301 26.351 8.301 27.393 C8.301 28.695 8.537 29.785 9.009 30.664 C9.481 31.543 10.173 32.324 11.084 33.008 C11.995 33.691 13.102 34.31 14.404 34.863 C15.706 35.417 17.188 36.019 18.848 36.67 C21.061 37.516 23.047 38.387 24.805 39.282 C26.563 40.177 28.06 41.187 29.297 42.31 C30.534 43.433 31.486 44.727 32.153 46.191 C32.821 47.656 33.154 49.398 33.154 51.416 C33.154 53.89 32.609 56.038 31.519 57.861 C30.428 59.684 28.971 61.198 27.148 62.402 C25.326 63.607 23.226 64.502 20.85 65.088 C18.473 65.674 15.983 65.967 13.379 65.967 C8.236 65.967 3.776 64.974 0 62.988 Z M66.357 65.967 C58.968 65.967 53.068 63.631 48.657 58.96 C44.246 54.289 42.041 48.096 42.041 40.381 C42.041 31.982 44.336 25.423 48.926 20.703 C53.516 15.983 59.717 13.623 67.529 13.623 C74.984 13.623 80.802 15.918 84.985 20.508 C89.168 25.098 91.26 31.462 91.26 39.6 C91.26 47.575 89.006 53.963 84.497 58.765 C79.989 63.566 73.942 65.967 66.357 65.967 Z M66.943 20.361 C61.8 20.361 57.731 22.111 54.736 25.61 C51.742 29.11 50.244 33.936 50.244 40.088 C50.244 46.012 51.758 50.684 54.785 54.102 C57.812 57.52 61.865 59.229 66.943 59.229 C72.119 59.229 76.099 57.552 78.882 54.199 C81.665 50.846 83.057 46.077 83.057 39.893 C83.057 33.643 81.665 28.825 78.882 25.439 C76.099 22.054 72.119 20.361 66.943 20.361 Z M146.729 60.791 C146.729 79.15 137.939 88.33 120.361 88.33 C114.176 88.33 108.773 87.158 104.15 84.814 L104.15 76.807 C109.782 79.932 115.153 81.494 120.264 81.494 C132.568 81.494 138.721 74.951 138.721 61.865 L138.721 56.396 L138.525 56.396 C134.717 62.777 128.988 65.967 121.338 65.967 C115.12 65.967 110.116 63.745 106.323 59.302 C102.531 54.858 100.635 48.893 100.635 41.406 C100.635 32.91 102.677 26.156 106.763 21.143 C110.848 16.13 116.439 13.623 123.535 13.623 C130.273 13.623 135.27 16.325 138.525 21.729 L138.721 21.729 L138.721 14.795 L146.729 14.795 Z M138.721 42.188 L138.721 34.814 C138.721 30.843 137.378 27.441 134.692 24.609 C132.007 21.777 128.662 20.361 124.658 20.361 C119.71 20.361 115.837 22.16 113.037 25.757 C110.238 29.354 108.838 34.391 108.838 40.869 C108.838 46.436 110.181 50.887 112.866 54.224 C115.552 57.56 119.108 59.229 123.535 59.229 C128.027 59.229 131.681 57.633 134.497 54.443 C137.313 51.253 138.721 47.168 138.721 42.188 Z M198.73 64.795 L190.723 64.795 L190.723 56.982 L190.527 56.982 C187.044 62.972 181.917 65.967 175.146 65.967 C170.166 65.967 166.268 64.648 163.452 62.012 C160.636 59.375 159.229 55.876 159.229 51.514 C159.229 42.171 164.73 36.735 175.732 35.205 L190.723 33.105 C190.723 24.609 187.288 20.361 180.42 20.361 C174.398 20.361 168.962 22.412 164.111 26.514 L164.111 18.311 C169.027 15.186 174.691 13.623 181.104 13.623 C192.855 13.623 198.73 19.84 198.73 32.275 Z M190.723 39.502 L178.662 41.162 C174.951 41.683 172.152 42.603 170.264 43.921 C168.376 45.239 167.432 47.575 167.432 50.928 C167.432 53.369 168.302 55.363 170.044 56.909 C171.785 58.455 174.105 59.229 177.002 59.229 C180.973 59.229 184.253 57.837 186.841 55.054 C189.429 52.271 190.723 48.747 190.723 44.482 Z M254.004 41.797 L218.701 41.797 C218.831 47.363 220.329 51.66 223.193 54.688 C226.058 57.715 229.997 59.229 235.01 59.229 C240.641 59.229 245.817 57.373 250.537 53.662 L250.537 61.182 C246.143 64.372 240.332 65.967 233.105 65.967 C226.042 65.967 220.492 63.696 216.455 59.155 C212.419 54.614 210.4 48.226 210.4 39.99 C210.4 32.21 212.606 25.871 217.017 20.972 C221.427 16.073 226.904 13.623 233.447 13.623 C239.99 13.623 245.052 15.739 248.633 19.971 C252.214 24.202 254.004 30.078 254.004 37.598 Z M245.801 35.01 C245.768 30.387 244.653 26.79 242.456 24.219 C240.259 21.647 237.207 20.361 233.301 20.361 C229.525 20.361 226.318 21.712 223.682 24.414 C221.045 27.116 219.417 30.648 218.799 35.01 Z M307.617 64.795 L299.609 64.795 L299.609 36.279 C299.609 25.667 295.736 20.361 287.988 20.361 C283.984 20.361 280.672 21.867 278.052 24.878 C275.431 27.889 274.121 31.689 274.121 36.279 L274.121 64.795 L266.113 64.795 L266.113 14.795 L274.121 14.795 L274.121 23.096 L274.316 23.096 C278.092 16.781 283.561 13.623 290.723 13.623 C296.191 13.623 300.374 15.389 303.271 18.921 C306.169 22.453 307.617 27.555 307.617 34.229 Z M343.604 65.967 C336.214 65.967 330.314 63.631 325.903 58.96 C321.492 54.289 319.287 48.096 319.287 40.381 C319.287 31.982 321.582 25.423 326.172 20.703 C330.762 15.983 336.963 13.623 344.775 13.623 C352.23 13.623 358.048 15.918 362.231 20.508 C366.414 25.098 368.506 31.462 368.506 39.6 C368.506 47.575 366.252 53.963 361.743 58.765 C357.235 63.566 351.188 65.967 343.604 65.967 Z M344.189 20.361 C339.046 20.361 334.977 22.111 331.982 25.61 C328.988 29.11 327.49 33.936 327.49 40.088 C327.49 46.012 329.004 50.684 332.031 54.102 C335.059 57.52 339.111 59.229 344.189 59.229 C349.365 59.229 353.345 57.552 356.128 54.199 C358.911 50.846 360.303 46.077 360.303 39.893 C360.303 33.643 358.911 28.825 356.128 25.439 C353.345 22.054 349.365 20.361 344.189 20.361 Z M404.492 64.307 C402.604 65.348 400.114 65.869 397.021 65.869 C388.265 65.869 383.887 60.986 383.887 51.221 L383.887 21.631 L375.293 21.631 L375.293 14.795 L383.887 14.795 L383.887 2.588 L391.895 0 L391.895 14.795 L404.492 14.795 L404.492 21.631 L391.895 21.631 L391.895 49.805 C391.895 53.158 392.464 55.55 393.604 56.982 C394.743 58.415 396.631 59.131 399.268 59.131 C401.286 59.131 403.027 58.577 404.492 57.471 Z M455.371 41.797 L420.068 41.797 C420.199 47.363 421.696 51.66 424.561 54.688 C427.425 57.715 431.364 59.229 436.377 59.229 C442.008 59.229 447.184 57.373 451.904 53.662 L451.904 61.182 C447.51 64.372 441.699 65.967 434.473 65.967 C427.409 65.967 421.859 63.696 417.822 59.155 C413.786 54.614 411.768 48.226 411.768 39.99 C411.768 32.21 413.973 25.871 418.384 20.972 C422.795 16.073 428.271 13.623 434.814 13.623 C441.357 13.623 446.419 15.739 450 19.971 C453.581 24.202 455.371 30.078 455.371 37.598 Z M447.168 35.01 C447.135 30.387 446.021 26.79 443.823 24.219 C441.626 21.647 438.574 20.361 434.668 20.361 C430.892 20.361 427.686 21.712 425.049 24.414 C422.412 27.116 420.784 30.648 420.166 35.01 Z";
    internal const string Transform0 = "translate(170 12) scale(0.7523809523809524)";
    internal const string Transform1 = "translate(90 210) scale(0.7775378809436156)";
    internal const string Transform2 = "translate(166 312) scale(0.28302929194675247)";
    /// <summary>
    /// Entry i is drawn with Transforms[i]. Create walks this array's length, so Transforms must
    /// hold at least as many entries.
    /// </summary>
    internal static readonly string[] Paths = new string[]
    {
        Path0,
        Path1,
        Path2,
        Path3,
        Path4,
        Path5
    };
    /// <summary>
    /// The first four outlines share Transform0, so they keep their placement relative to each
    /// other. The last two each have their own offset and scale.
    /// </summary>
    internal static readonly string[] Transforms = new string[]
    {
        Transform0,
        Transform0,
        Transform0,
        Transform0,
        Transform1,
        Transform2
    };

    /// <summary>
    /// Forward-only scanner over one path string. Parse creates one per string and reads it by
    /// alternating the Command check with NextCommand or Number.
    /// </summary>
    private sealed class Reader
    {
        private readonly string text;
        /// <summary>
        /// Cursor into text. It only moves forward, and every member reads and advances it, so the
        /// order of calls decides what each one sees.
        /// </summary>
        private int index;

        internal Reader(string value)
        {
            text = value;
        }

        /// <summary>
        /// Whitespace and commas are both separators, so "10,20" and "10 20" read the same.
        /// </summary>
        private void Skip()
        {
            while (index < text.Length && (char.IsWhiteSpace(text[index]) || text[index] == ','))
            {
                index++;
            }
        }

        /// <summary>
        /// Reading this property is not a plain query: it skips separators, which leaves index on
        /// the next token for Command and NextCommand.
        /// </summary>
        internal bool More
        {
            get
            {
                Skip();
                return index < text.Length;
            }
        }

        /// <summary>
        /// True when the next token starts with a letter. An e or E that follows a number's digits
        /// is consumed by Number as an exponent, so it never reaches this check.
        /// </summary>
        internal bool Command
        {
            get
            {
                return More && char.IsLetter(text[index]);
            }
        }

        /// <summary>
        /// Does no bounds check. Call it only after Command has returned true, which also
        /// guarantees that index points at the letter.
        /// </summary>
        internal char NextCommand()
        {
            return text[index++];
        }

        /// <summary>
        /// Reads the longest run shaped like a number: an optional sign, digits, an optional
        /// fraction and an optional exponent. No separator is needed between numbers, so "10-5"
        /// yields 10 then -5, and "0.5.5" yields 0.5 then .5 because the second dot ends the first
        /// number.
        /// </summary>
        internal float Number()
        {
            Skip();
            int start = index;
            if (index < text.Length && (text[index] == '+' || text[index] == '-'))
            {
                index++;
            }
            while (index < text.Length && char.IsDigit(text[index]))
            {
                index++;
            }
            if (index < text.Length && text[index] == '.')
            {
                index++;
                while (index < text.Length && char.IsDigit(text[index]))
                {
                    index++;
                }
            }
            if (index < text.Length && (text[index] == 'e' || text[index] == 'E'))
            {
                index++;
                if (index < text.Length && (text[index] == '+' || text[index] == '-'))
                {
                    index++;
                }
                while (index < text.Length && char.IsDigit(text[index]))
                {
                    index++;
                }
            }

            float result;
            // Rejects an empty match (the next token is a letter or the text has ended) and text
            // the invariant-culture parse refuses, such as "-" or "1e". It also rejects any NaN or
            // infinite value, so every coordinate passed on is finite.
            if (index == start || !float.TryParse(text.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture, out result) || float.IsNaN(result) || float.IsInfinity(result))
            {
                throw new FormatException("Invalid logo coordinate.");
            }
            return result;
        }
    }

    /// <summary>
    /// Builds a fresh path from one string of SVG-style path data, supporting M, L, H, V, C and Z
    /// in absolute (upper-case) and relative (lower-case) forms. The caller owns the returned path.
    /// </summary>
    internal static GraphicsPath Parse(string data)
    {
        // Winding (nonzero) fill: overlapping figures fill as one, and an inner figure leaves a
        // hole only when it runs in the opposite direction to the figure around it.
        GraphicsPath path = new GraphicsPath(FillMode.Winding);
        try
        {
            Reader reader = new Reader(data);
            // The last command is kept across iterations so one letter may be followed by several
            // coordinate groups. Starting at the null character means data that opens with a
            // number falls to the unsupported-command branch.
            char command = '\0';
            // Current point and the start of the current figure. Relative coordinates are added to
            // x and y, and Z returns the current point to startX, startY.
            float x = 0, y = 0, startX = 0, startY = 0;
            // Stays false until the first M, so a line, curve or close before any move is refused.
            bool figure = false;
            while (reader.More)
            {
                // Without a letter, the previous command repeats with the next numbers.
                if (reader.Command) command = reader.NextCommand();
                bool relative = char.IsLower(command);
                char upper = char.ToUpperInvariant(command);
                if (upper == 'M')
                {
                    float nextX = reader.Number(), nextY = reader.Number();
                    if (relative) { nextX += x; nextY += y; }
                    // Ensures the next segment begins a new figure instead of joining on to the
                    // previous one.
                    path.StartFigure();
                    x = startX = nextX;
                    y = startY = nextY;
                    figure = true;
                    // As in SVG, extra coordinate pairs after a move are lines, so the command
                    // becomes L or l. Example: "m10 5 20 0" from (0,0) moves to (10,5), then the
                    // implicit l adds (20,0) to reach (30,5).
                    command = relative ? 'l' : 'L';
                }
                else if (upper == 'L' || upper == 'H' || upper == 'V')
                {
                    if (!figure) throw new FormatException("Logo path must begin with M.");
                    // H reads only x and V reads only y. The missing coordinate is carried over
                    // from the current point, so these two always end in a horizontal or vertical
                    // line.
                    float nextX = upper == 'V' ? x : reader.Number();
                    float nextY = upper == 'H' ? y : reader.Number();
                    if (relative)
                    {
                        // For a relative h only x gets the offset, since y was already copied from
                        // the current point; for v only y does. Example: at (5,5), "h3" ends at
                        // (8,5).
                        if (command != 'v') nextX += x;
                        if (command != 'h') nextY += y;
                    }
                    // Consecutive segments in one figure join, so this end point becomes the start
                    // of the next segment.
                    path.AddLine(x, y, nextX, nextY);
                    x = nextX;
                    y = nextY;
                }
                else if (upper == 'C')
                {
                    if (!figure) throw new FormatException("Logo path must begin with M.");
                    // Reads two control points and then the end point; the current point is the
                    // curve's start. In relative form all three are offsets from that same start,
                    // not from each other.
                    float c1x = reader.Number(), c1y = reader.Number(), c2x = reader.Number();
                    float c2y = reader.Number(), nextX = reader.Number(), nextY = reader.Number();
                    if (relative)
                    {
                        c1x += x; c1y += y; c2x += x; c2y += y; nextX += x; nextY += y;
                    }
                    path.AddBezier(x, y, c1x, c1y, c2x, c2y, nextX, nextY);
                    x = nextX;
                    y = nextY;
                }
                else if (upper == 'Z')
                {
                    if (!figure) throw new FormatException("Logo path must begin with M.");
                    // Closes the figure with a straight segment back to its first point.
                    path.CloseFigure();
                    x = startX;
                    y = startY;
                    // Clearing the command means bare numbers right after Z are refused as an
                    // unsupported command rather than repeating Z. Because figure stays true, an
                    // explicit L or C may follow without a new M, starting from the closed
                    // figure's start point.
                    command = '\0';
                }
                else
                {
                    // Any other letter, such as Q or A, ends up here, as does a number with no
                    // preceding command.
                    throw new FormatException("Unsupported logo command.");
                }
            }
            return path;
        }
        catch
        {
            // The half-built path holds a native GDI+ handle, so it is freed before the exception
            // goes on to the caller.
            path.Dispose();
            throw;
        }
    }

    internal static Matrix Transform(string value)
    {
        // Accepts only the exact form "translate(X Y) scale(S)" with single spaces and no
        // exponent. The character class lets through strings like "1.2.3" or "--", which then make
        // float.Parse throw FormatException.
        Match match = Regex.Match(value, @"\Atranslate\(([-+.\d]+) ([-+.\d]+)\) scale\(([-+.\d]+)\)\z");
        if (!match.Success) throw new FormatException("Unsupported logo transform.");
        float x = float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        float y = float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        float scale = float.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // Uniform scale with translation: a point (px, py) maps to (S*px + X, S*py + Y), so
        // scaling happens about the origin before the offset. Example: Transform0 sends Path0's
        // (120, 0) to about (170 + 90.29, 12) = (260.29, 12).
        return new Matrix(scale, 0, 0, scale, x, y);
    }

    /// <summary>
    /// Returns a new composite path that the caller must dispose. Each call parses all the strings
    /// again.
    /// </summary>
    internal static GraphicsPath Create()
    {
        GraphicsPath composite = new GraphicsPath(FillMode.Winding);
        try
        {
            for (int i = 0; i < Paths.Length; i++)
            {
                // The temporary path and matrix are disposed at the end of each pass, after their
                // figures have been appended.
                using (GraphicsPath path = Parse(Paths[i]))
                using (Matrix matrix = Transform(Transforms[i]))
                {
                    // Transform rewrites the path's points in place, so it must run before AddPath
                    // for the appended figures to be placed and scaled.
                    path.Transform(matrix);
                    // Passing false keeps each appended figure separate instead of joining its
                    // first point to the composite's last figure.
                    composite.AddPath(path, false);
                }
            }
            return composite;
        }
        catch
        {
            // On a parse or transform error, the partial composite is freed and the exception
            // passes on unchanged.
            composite.Dispose();
            throw;
        }
    }
}
