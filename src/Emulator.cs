/*
 * Compiles a line-based script into a text file of hex opcode lines, and reports progress and
 * errors in the main form's status list. Entry opens the input and a hidden temp output and resets
 * state. ReadScript then sorts each line to the code for conditionals, loops, assignments,
 * declarations or function calls. These share the current line, a symbol table, temporary-register
 * flags and a per-block opcode list. Expressions become register loads and two-operand operations,
 * and jump targets are patched into emitted jump lines once known. BlockEnd flushes a block's
 * definition lines and then its hex opcodes, and only an error-free run flushes the last block and
 * copies the temp file over the output.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Emulator_Script_Compiler
{
    /// <summary>
    /// All compile state lives in fields, which EmulatorInit resets at the start of each Entry
    /// call.
    /// </summary>
    class Emulator
    {
        /// <summary>
        /// Per-type caps on how many scalars of each width may be declared; DeclareVar checks the
        /// matching counter against these before assigning the next 1-based index.
        /// </summary>
        const int MAXUINT8 = 20;
        const int MAXINT8 = 5;
        const int MAXUINT16 = 20;
        const int MAXINT16 = 5;
        const int MAXUINT32 = 20;
        const int MAXINT32 = 5;
        /// <summary>
        /// Cap on array numbers, shared by declared arrays and by the unnamed arrays created for
        /// literal messages and masks.
        /// </summary>
        const int MAXARRAY = 20;
        /// <summary>
        /// Sums to 95; the symbol table is sized at this times NUMTYPES, 665 entries.
        /// </summary>
        const int MAXTOTALVARS = (MAXUINT8 + MAXINT8 + MAXUINT16 + MAXINT16 + MAXUINT32 + MAXINT32 + MAXARRAY);
        /// <summary>
        /// Number of temporary registers that expression code can hold at once; GetExpToken reports
        /// a memory overflow when all of them are marked in use.
        /// </summary>
        const int MAXTEMPVARS = 20;
        /// <summary>
        /// Upper bound on identifier length, enforced by CheckVarName.
        /// </summary>
        const int MAXNAMELEN = 40;
        /// <summary>
        /// Files that may be registered in one block; FileSetup refuses a fifth new name until a
        /// BlockEnd with first argument 1 clears the list.
        /// </summary>
        const int MAXFILES = 4;
        const int MAXFILELEN = 12;
        const int MAXBRKNUM = 25;
        const int MAXOPS = 500;
        /// <summary>
        /// Opcode lines allowed in one block; InsertOpcode drops further lines and reports an
        /// error. Since the list is cleared per block, jump targets are positions within the
        /// current block.
        /// </summary>
        const int MAXOPBREAK = 100;
        /// <summary>
        /// Bytes of array storage per block. Declared arrays count their size, while message and
        /// mask arrays count their bytes plus one length byte.
        /// </summary>
        const int ARRAYMEM = 522;
        /// <summary>
        /// Number of VARTYPE members.
        /// </summary>
        const int NUMTYPES = 7;

        /// <summary>
        /// Definition lines for the current block (arrays with their data, and file names), written
        /// verbatim ahead of the block's opcodes.
        /// </summary>
        List<string> preprocess;
        /// <summary>
        /// Opcode lines for the current block as space-separated decimal tokens; the first token is
        /// the OPCODE value and, for jumps, the second is the target position that the if and for
        /// code rewrites later.
        /// </summary>
        List<string> op;
        /// <summary>
        /// Occupancy flags for the temporary registers; a register is marked when GetExpToken loads
        /// a value into it and cleared by whichever caller consumes that value.
        /// </summary>
        bool[] globalTempReg;
        /// <summary>
        /// Files registered in the current block; a file's position in this list is the number
        /// written in file opcodes.
        /// </summary>
        List<fileClass> file;
        /// <summary>
        /// Literal message and mask texts already given an array, so repeating the same literal
        /// reuses its array number instead of storing it again.
        /// </summary>
        List<msgClass> msg;
        /// <summary>
        /// Jumps emitted for break statements that still need their loop's exit address, tagged
        /// with the loop depth that owns them.
        /// </summary>
        List<breakClass> breaks;
        /// <summary>
        /// Per-type declaration counts and the space-delimited list of declared names.
        /// </summary>
        varInfoStruct varInfo;
        /// <summary>
        /// Symbol table; only entries below varInfo.TotalVars are live, and entries with an empty
        /// name stand for message and mask arrays.
        /// </summary>
        varStruct[] var;
        /// <summary>
        /// Current script line, shared by most methods; DeclareVar, IfStatement and ForLoop
        /// overwrite it before handing it on to ReadScript(true) or CheckAssignment.
        /// </summary>
        String line;
        /// <summary>
        /// One-based number of the last line read, used in every status message.
        /// </summary>
        int lineCount;
        /// <summary>
        /// Nesting depth of the for loops being compiled: -1 outside any loop, 0 in the outermost
        /// one.
        /// </summary>
        int forCount;
        /// <summary>
        /// Reserved type words and function names that CheckVarName refuses as variable names.
        /// </summary>
        string keywords, functions;
        /// <summary>
        /// Total opcodes accepted across all blocks, shown in the final summary; unlike op.Count it
        /// is not reset per block.
        /// </summary>
        int opcodeCount;
        /// <summary>
        /// Starts at 1 for the first block and grows each time BlockEnd closes one.
        /// </summary>
        int blockCount;
        /// <summary>
        /// Array bytes claimed so far in this block, checked against ARRAYMEM.
        /// </summary>
        uint numArrayBytesInUse;
        /// <summary>
        /// isError makes Entry discard the output; isWarning only turns the status yellow.
        /// </summary>
        bool isError, isWarning;
        /// <summary>
        /// Script reader, opened by Entry and closed by ReadScript when top-level reading ends.
        /// </summary>
        StreamReader fin;
        /// <summary>
        /// Writer for the hidden temp file that WriteData fills.
        /// </summary>
        StreamWriter fout;
        frmMain frmMain;

        /// <summary>
        /// Access state of a registered file. The numeric argument of fileopen is cast straight to
        /// this, so 0, 1 and 2 mean READ, WRITE and APPEND, and NONE marks a file that is not open.
        /// </summary>
        private enum ACCESSTYPE
        {
            NONE = -1,
            READ = 0,
            WRITE,
            APPEND
        };

        /// <summary>
        /// Variable kinds; the numeric value is written into LDVAR, STREG and FBYTE opcodes, and
        /// ARRAY always means a byte array.
        /// </summary>
        private enum VARTYPE
        {
            UINT8 = 0,
            INT8,
            UINT16,
            INT16,
            UINT32,
            INT32,
            ARRAY
        };

        /// <summary>
        /// Kinds of definition line; array lines are written as "0 0 ..." and file lines as "0 1
        /// name".
        /// </summary>
        private enum PREPROCESS
        {
            ARRAY = 0,
            FILE
        };

        /// <summary>
        /// Opcode numbers, starting at 1, written as the first token of each op line; jump opcodes
        /// carry a target position, while CMP and arithmetic opcodes carry register numbers.
        /// </summary>
        private enum OPCODE
        {
            END = 1,
            BLOCK,
            MODE,
            TRIG,
            TX,
            RX,
            TXHST,
            RXHST,
            GRP,
            CONF,
            CMP,
            JMP,
            JEQ,
            JNE,
            JGT,
            JLT,
            JLE,
            JGE,
            DLAY,
            INC,
            DEC,
            LDVAR,
            LDVAL,
            STREG,
            STVAL,
            ADD,
            SUB,
            AND,
            OR,
            XOR,
            INV,
            BSR,
            BSL,
            MUL,
            DIV,
            MOD,
            LED,
            FOPEN,
            FSEEK,
            FREAD,
            FWRITE,
            FCLOSE,
            FBYTE
        };

        /// <summary>
        /// Operator chosen by CheckExpression; it only selects which OPCODE is emitted and is never
        /// written out.
        /// </summary>
        private enum optypeStruct
        {
            ADD = 0,
            SUB,
            MUL,
            DIV,
            MOD,
            INC,
            DEC,
            AND,
            OR,
            XOR,
            INV,
            BSR,
            BSL
        };
 
        /// <summary>
        /// Symbol table entry. Index is 1-based within its type and is the array number used in
        /// opcodes for arrays. Size is the byte length for arrays and 0 for scalars. IsDeclared is
        /// false only for unnamed message and mask arrays.
        /// </summary>
        private struct varStruct
        {
            public string Name;
            public VARTYPE Type;
            public int Index;
            public uint Size;
            public bool IsDeclared;
        };

        /// <summary>
        /// VarNames starts as a single space and each declared name is appended followed by a
        /// space, so in " x y " a search for " x " matches only whole names.
        /// </summary>
        private struct varInfoStruct
        {
            public int NumUINT8;
            public int NumINT8;
            public int NumUINT16;
            public int NumINT16;
            public int NumUINT32;
            public int NumINT32;
            public int NumARRAY;
            public int TotalVars;
            public string VarNames;
        };

        /// <summary>
        /// A file name registered in the block, and whether it is open and how.
        /// </summary>
        private class fileClass
        {
            public string Name;
            public ACCESSTYPE AccessType;

            public fileClass(string Name, ACCESSTYPE AccessType)
            {
                this.Name = Name;
                this.AccessType = AccessType;
            }
        }

        /// <summary>
        /// Index is the position of a break's placeholder JMP in op; Parent is the forCount value
        /// at the time it was emitted.
        /// </summary>
        private class breakClass
        {
            public int Index, Parent;

            public breakClass(int Index, int Parent)
            {
                this.Index = Index;
                this.Parent = Parent;
            }
        }

        /// <summary>
        /// A literal message text, as lowercase hex without 0x, and the array number that holds it.
        /// </summary>
        private class msgClass
        {
            public string Message;
            public int Index;

            public msgClass(string Message, int Index)
            {
                this.Message = Message;
                this.Index = Index;
            }
        }

        /// <summary>
        /// Allocates the collections once; EmulatorInit clears them for each compile.
        /// </summary>
        public Emulator()
        {
            op = new List<string>();
            preprocess = new List<string>();
            globalTempReg = new bool[Emulator.MAXTEMPVARS];
            file = new List<fileClass>();
            msg = new List<msgClass>();
            breaks = new List<breakClass>();
            // One slot per possible variable of every type, 665 in all.
            var = new varStruct[MAXTOTALVARS * NUMTYPES];

            // Leading and trailing spaces let the " name " lookups in CheckVarName reject only
            // exact reserved words.
            keywords = " uint8_t int8_t uint16_t int16_t uint32_t int32_t if else endif for break exitfor ";
            functions = " config group delay tx rx txhost rxhost opmode trigger blockend setled ";
        }

        /// <summary>
        /// Compiles fileIn into fileOut and reports the outcome in the form's status list and label
        /// colour: red on failure, yellow when only warnings occurred, green otherwise. Output is
        /// built in a temp file and copied over fileOut only after a clean run, so a failed compile
        /// leaves any existing output untouched.
        /// </summary>
        public void Entry(string fileIn, string fileOut, frmMain frmMainTemp)
        {
            frmMain = frmMainTemp;
            // Places the temp file beside the output with "~temp_" before its name, e.g.
            // dir\prog.txt gives dir\~temp_prog.txt; with no separator LastIndexOf gives -1 and
            // the name is simply prefixed.
            string fileTemp = fileOut.Substring(0, fileOut.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "~temp_" + fileOut.Substring(fileOut.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            frmMain.lstStatus.Items.Clear();
            frmMain.mnuStatusContextCopy.Enabled = true;
            frmMain.mnuViewCopy.Enabled = true;

            try
            {
                fin = new StreamReader(fileIn);
            }
            catch
            {
                frmMain.lstStatus.Items.Add("Input file cannot be opened.");
                frmMain.lstStatus.Items.Add("");
                frmMain.lstStatus.Items.Add("Conversion failed.");
                frmMain.lblStatus.BackColor = Color.Red;
                return;
            }

            try
            {
                // An old temp file is deleted first, and the new one is hidden right after
                // creation; any failure here closes the input again before giving up.
                if (File.Exists(fileTemp))
                {
                    File.Delete(fileTemp);
                }
                fout = new StreamWriter(fileTemp, false);
                File.SetAttributes(fileTemp, FileAttributes.Hidden);
            }
            catch
            {
                fin.Close();
                frmMain.lstStatus.Items.Add("Buffer file cannot be opened.");
                frmMain.lstStatus.Items.Add("");
                frmMain.lstStatus.Items.Add("Conversion failed.");
                frmMain.lblStatus.BackColor = Color.Red;
                return;
            }

            // State must be reset before reading, and END is appended after the last line so the
            // final block ends with it whether or not a BlockEnd came last.
            EmulatorInit();
            ReadScript(false);
            InsertOpcode(((int)OPCODE.END).ToString());

            // On errors the pending block is never flushed, so the temp file holds at most the
            // blocks already closed by BlockEnd, and it is deleted below.
            if (isError == true)
            {
                frmMain.lstStatus.Items.Add("");
                frmMain.lstStatus.Items.Add("Conversion failed.");
                fout.Close();
                frmMain.lblStatus.BackColor = Color.Red;
            }
            else
            {
                // Flushes the last block before the writer is closed.
                WriteData();
                fout.Close();

                try
                {
                    // Overwrites any existing output, then resets the attributes so the copy does
                    // not stay hidden like the temp file.
                    File.Copy(fileTemp, fileOut, true);
                    File.SetAttributes(fileOut, FileAttributes.Normal);
                }
                catch
                {
                    frmMain.lstStatus.Items.Add("Output file cannot be opened.");
                    frmMain.lstStatus.Items.Add("");
                    frmMain.lstStatus.Items.Add("Conversion failed.");
                    frmMain.lstStatus.TopIndex = frmMain.lstStatus.Items.Count - 1;
                    frmMain.lblStatus.BackColor = Color.Red;
                    return;
                }

                // Warnings do not block output; they only change the wording and the colour.
                if (isWarning == true)
                {
                    frmMain.lstStatus.Items.Add("");
                    frmMain.lstStatus.Items.Add("Conversion successful!");
                    frmMain.lstStatus.Items.Add("Warning(s) found.");
                    frmMain.lblStatus.BackColor = Color.Yellow;
                }
                else
                {
                    frmMain.lstStatus.Items.Add("Conversion successful!");
                    frmMain.lblStatus.BackColor = Color.LimeGreen;
                }

                frmMain.lstStatus.Items.Add("");
                frmMain.lstStatus.Items.Add(string.Format("Total opcodes: {0}", opcodeCount));
                frmMain.lstStatus.Items.Add(string.Format("Total blocks: {0}", blockCount));
            }
            // Scrolls the status list to its last line.
            frmMain.lstStatus.TopIndex = frmMain.lstStatus.Items.Count - 1;
            // Removes the temp file after a successful copy or a failed compile.
            File.Delete(fileTemp);
        }

        /// <summary>
        /// Resets every per-run field. forCount starts at -1 for no loop, blockCount at 1 for the
        /// first block, and VarNames at a single space so the first name can be found as " name ".
        /// </summary>
        private void EmulatorInit()
        {
            lineCount = 0;
            op.Clear();
            preprocess.Clear();
            opcodeCount = 0;
            file.Clear();
            msg.Clear();
            forCount = -1;
            breaks.Clear();
            blockCount = 1;
            numArrayBytesInUse = 0;
            isError = false;
            isWarning = false;

            varInfo.VarNames = " ";
            varInfo.NumINT8 = 0;
            varInfo.NumUINT8 = 0;
            varInfo.NumINT16 = 0;
            varInfo.NumUINT16 = 0;
            varInfo.NumINT32 = 0;
            varInfo.NumUINT32 = 0;
            varInfo.NumARRAY = 0;
            varInfo.TotalVars = 0;

            // Frees every temporary register.
            for (int i = 0; i < MAXTEMPVARS; i++)
            {
                globalTempReg[i] = false;
            }
        }

        /// <summary>
        /// Flushes the current block: definition lines verbatim, then each opcode line with every
        /// token rewritten by ToHex. Both lists are then emptied, so the next block starts its
        /// positions at 0. Example: "26 0 1" is written as "1a 0 1".
        /// </summary>
        private void WriteData()
        {
            for (int i = 0; i < preprocess.Count; i++)
            {
                fout.WriteLine("{0}", preprocess[i]);
            }

            for (int i = 0; i < op.Count; i++)
            {
                string temp = op[i];
                int j;
                string[] line1;
                // Tokens are decimal here; ToHex turns each one into lowercase hex, and any token
                // that is not an unsigned integer becomes an empty string.
                line1 = temp.Split(' ');
                for (j = 0; j < line1.Length; j++)
                {
                    line1[j] = ToHex(line1[j]);
                }
                op[i] = String.Join(" ", line1);
                fout.WriteLine(op[i]);
            }
            preprocess.Clear();
            op.Clear();
        }
        
        /// <summary>
        /// Compiles script lines. With evalMode false it loops over the input until end of file.
        /// With evalMode true it handles only the line already in the line field and returns;
        /// IfStatement and ForLoop compile their bodies and clauses this way, and nested if and for
        /// lines recurse back in here. A failing line sets isError and reading goes on, so one run
        /// reports every error it reaches.
        /// </summary>
        private void ReadScript(bool evalMode)
        {
            // Matches a name followed by a bracketed part, to tell array declarations from scalar
            // ones.
            string regExpArray = "^([_a-zA-Z0-9]+[ \t]*\\[.+\\])";
            bool opCheck;
            while (true)
            {
                // In evalMode the condition is always true and no line is read, because the caller
                // has already set the line field.
                if ((evalMode == false && (line = fin.ReadLine()) != null) ||
                    (evalMode == true))
                {
                    // Lines are counted here only when read here; lines read inside if and for
                    // bodies are counted where they are read.
                    if (evalMode == false)
                    {
                        lineCount++;
                    }
                    // Strips // comments and surrounding whitespace, so a comment-only line
                    // becomes empty.
                    RemoveComments();
                    opCheck = false;

                    // Empty lines are skipped in file mode but end an evalMode call, as for an
                    // empty for clause.
                    if (line == "")
                    {
                       if (evalMode == false)
                       {
                            continue;
                       }
                       else
                        {
                            return;
                        }
                    }

                    else if ((StripWS(line).ToLower()).StartsWith("for("))
                    {
                        // Whitespace is removed before the prefix test, so "for (" and "FOR(" both
                        // reach ForLoop, which itself reads the body lines up to exitfor.
                        opCheck = true;
                        if (ForLoop() == false)
                        {
                            isError = true;

                            if (evalMode == false)
                            {
                                continue;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    else if ((StripWS(line).ToLower()).StartsWith("if("))
                    {
                        // Like for, IfStatement consumes the lines up to endif before control
                        // returns here.
                        opCheck = true;
                        if (IfStatement() == false)
                        {
                            isError = true;

                            if (evalMode == false)
                            {
                                continue;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
 
                    else if (line.Contains("=") && (!line.Contains("uint8_t") && !line.Contains("int8_t") && 
                                                    !line.Contains("uint16_t") && !line.Contains("int16_t") && 
                                                    !line.Contains("uint32_t") && !line.Contains("int32_t")))
                    {
                        // Any line with '=' and no type name is a plain assignment; declarations
                        // with initializers go through the declaration branch below instead.
                        opCheck = true;
                        if (CheckAssignment(line) == false)
                        {
                            isError = true;

                            if (evalMode == false)
                            {
                                continue;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    else if (line.Contains("++") || line.Contains("--"))
                    {
                        // Increments and decrements must end the line.
                        opCheck = true;

                        // The text from the first ++ or -- must be exactly two characters long, so
                        // "i++" passes while "i++;" is reported.
                        if ((line.Contains("++") && line.Substring(line.IndexOf("++")).Length != 2) ||
                            (line.Contains("--") && line.Substring(line.IndexOf("--")).Length != 2))
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: expected end of line", lineCount));
                            isError = true;

                            if (evalMode == false)
                            {
                                continue;
                            }
                            else
                            {
                                return;
                            }
                        }

                        // CheckAssignment treats the line as a unary update because it contains no
                        // '='.
                        if (CheckAssignment(line) == false)
                        {
                            isError = true;

                            if (evalMode == false)
                            {
                                continue;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    else
                    {
                        // Lines with whitespace are tested as declarations by their first word;
                        // any other first word falls through to the function-call check below with
                        // opCheck false.
                        if (line.Contains(" ") || line.Contains("\t"))
                        {
                            opCheck = true;
                            // A bracketed declaration with any type other than uint8_t is
                            // rejected, since arrays hold bytes only.
                            if (Regex.IsMatch(line.Substring(line.IndexOfAny(" \t".ToCharArray())).Trim(), regExpArray) &&
                                line.Substring(0, line.IndexOfAny(" \t".ToCharArray())).ToLower() != "uint8_t")
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array must be of type {1}", lineCount, VARTYPE.UINT8));
                                isError = true;
                            }
                            else
                            {
                                switch (line.Substring(0, line.IndexOfAny(" \t".ToCharArray())).ToLower())
                                {
                                    //Variable declaration
                                    case "uint8_t":
                                        // uint8_t declares an array when the name carries a size
                                        // in brackets, and a byte scalar otherwise.
                                        if (!Regex.IsMatch(line.Substring(line.IndexOfAny(" \t".ToCharArray())).Trim(), regExpArray))
                                        {
                                            DeclareVar(VARTYPE.UINT8);
                                        }
                                        else
                                        {
                                            DeclareVar(VARTYPE.ARRAY);
                                        }
                                        break;

                                    case "int8_t":
                                        DeclareVar(VARTYPE.INT8);
                                        break;

                                    case "uint16_t":
                                        DeclareVar(VARTYPE.UINT16);
                                        break;

                                    case "int16_t":
                                        DeclareVar(VARTYPE.INT16);
                                        break;

                                    case "uint32_t":
                                        DeclareVar(VARTYPE.UINT32);
                                        break;

                                    case "int32_t":
                                        DeclareVar(VARTYPE.INT32);
                                        break;

                                    // Not a type word: opCheck is cleared so that the line is
                                    // reported as unrecognized unless the function check below
                                    // claims it.
                                    default:
                                        opCheck = false;
                                        break;
                                }

                                //Assignment
                                if (line.Contains("="))
                                {
                                    // DeclareVar has already cut the line down to "name = value"
                                    // for scalars, so the initializer compiles as an ordinary
                                    // assignment; for arrays it has emptied the line, since the
                                    // data went into the definition line.
                                    if (opCheck == true && CheckAssignment(line) == false)
                                    {
                                        isError = true;

                                        if (evalMode == false)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        //Function call
                        if (line.Contains("(") && line.Length > 1)
                        {
                            // A missing closing parenthesis is reported, but the line is still
                            // passed to CheckFunction.
                            if (line[line.Length - 1] != ')')
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: expected parenthesis", lineCount));
                                isError = true;
                            }

                            opCheck = true;
                            if (CheckFunction(line) == false)
                            {
                                isError = true;

                                // A failing BlockEnd stops reading altogether: the break leaves
                                // the loop and closes the input, so no later line is compiled.
                                if (StripWS(line.Substring(0, line.IndexOf("("))).ToLower() == "blockend")
                                {
                                    break;
                                }

                                if (evalMode == false)
                                {
                                    continue;
                                }
                                else
                                {
                                    return;
                                }
                            }
                        }
                    }

                    // Nothing claimed the line. Stray endif, exitfor and break get their own
                    // messages, because the matching opener would have consumed them.
                    if (opCheck == false)
                    {
                        if (line.Trim().ToLower() == "endif")
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: endif without if", lineCount));
                        }
                        else if (line.Trim().ToLower() == "exitfor")
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exitfor without for", lineCount));
                        }
                        else if (line.Trim().ToLower() == "break")
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: break without for", lineCount));
                        }
                        else
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: line not recognized (check syntax)", lineCount));
                        }

                        isError = true;
                    }

                    // evalMode handles exactly one line per call.
                    if (evalMode == true)
                    {
                        return;
                    }
                }
                else
                {
                    break;
                }
            }
            // Reached when the input ends or after a failing BlockEnd.
            fin.Close();
        }

        /// <summary>
        /// Registers a declaration taken from the line field and reports problems through isError.
        /// Scalars only get a table entry here. Arrays are checked for size and memory and get a
        /// definition line carrying their initial bytes. After a scalar with an initializer the
        /// line is rewritten to "name = value" for the caller to compile.
        /// </summary>
        private bool DeclareVar(VARTYPE varType)
        {
            int value;
            uint numBytesUsed = 0;
            string varName;
            // After 0x and whitespace are removed, an initializer must be plain lowercase hex
            // digits.
            string regExp = "^([0-9a-f]+)$";

            // Everything after the type word, up to any '=', is the name part.
            varName = line.Substring(line.IndexOfAny(" \t".ToCharArray()));
            if (varName.Contains("="))
            {
                varName = varName.Substring(0, varName.IndexOf("="));
            }

            if (varType == VARTYPE.ARRAY)
            {
                varName = varName.Substring(0, varName.IndexOf("["));

                // Arrays must be declared before any literal message or mask array exists in the
                // block; those unnamed entries have IsDeclared false. Keeping declared arrays
                // first lets ResetBlock drop messages by lowering NumARRAY alone.
                foreach (varStruct t in var)
                {
                    if (t.Type == VARTYPE.ARRAY && t.IsDeclared == false)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array declaration must be before any message use", lineCount));
                        isError = true;
                        return false;
                    }
                }

                // The size between the brackets may be decimal or 0x hex, e.g. buf[0x10] gives 16
                // bytes.
                if (CheckHex(line.Substring(line.IndexOf("[") + 1, line.IndexOf("]") - line.IndexOf("[") - 1), ref numBytesUsed) == false)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid array size in declaration", lineCount));
                    isError = true;
                    return false;
                }

                if (numBytesUsed < 1)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array size must be greater than 0", lineCount));
                    isError = true;
                    return false;
                }

                // Example: with 520 bytes in use, a 3-byte array would reach 523 and exceed the
                // 522-byte block limit.
                if (numArrayBytesInUse + numBytesUsed > ARRAYMEM)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array memory overflow ({1} bytes max per block)", lineCount, ARRAYMEM));
                    isError = true;
                    return false;
                }
            }

            // Names are stored lowercased while later lookups compare exactly, so references match
            // only when written in lowercase.
            varName = varName.Trim().ToLower();

            if (CheckVarName(varName) == true)
            {
                // Each counter is post-incremented, so value is the zero-based slot and the stored
                // Index becomes value + 1; when a type's counter is at its cap, the chain falls
                // through to the overflow error.
                if (varType == VARTYPE.INT8 && varInfo.NumINT8 < MAXINT8)
                {
                    value = varInfo.NumINT8++;
                }
                else if (varType == VARTYPE.UINT8 && varInfo.NumUINT8 < MAXUINT8)
                {
                    value = varInfo.NumUINT8++;
                }
                else if (varType == VARTYPE.INT16 && varInfo.NumINT16 < MAXINT16)
                {
                    value = varInfo.NumINT16++;
                }
                else if (varType == VARTYPE.UINT16 && varInfo.NumUINT16 < MAXUINT16)
                {
                    value = varInfo.NumUINT16++;
                }
                else if (varType == VARTYPE.INT32 && varInfo.NumINT32 < MAXINT32)
                {
                    value = varInfo.NumINT32++;
                }
                else if (varType == VARTYPE.UINT32 && varInfo.NumUINT32 < MAXUINT32)
                {
                    value = varInfo.NumUINT32++;
                }
                else if (varType == VARTYPE.ARRAY && varInfo.NumARRAY < MAXARRAY)
                {
                    if (line.Contains("="))
                    {
                        // For an initialized array the line becomes just the hex data, e.g.
                        // "uint8_t buf[4] = 0x01 02" leaves "0102".
                        line = line.Substring(line.IndexOf("=") + 1).Trim();
                        if (line.ToLower().StartsWith("0x"))
                        {
                            line = line.Substring(2);
                        }
                        line = StripWS(line);

                        // (length + 1) / 2 rounds an odd digit count up, so five digits count as
                        // three bytes; this size check runs before the hex and even-length checks.
                        if (numBytesUsed < ((line.Length + 1) / 2))
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: assigned value exceeds the array size", lineCount));
                            isError = true;
                            return false;
                        }

                        if (!Regex.IsMatch(line.ToLower(), regExp))
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array initialization is not a valid hex string", lineCount));
                            isError = true;
                            return false;
                        }

                        if (line.Length % 2 == 1)
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array values must have an even number of characters", lineCount));
                            isError = true;
                            return false;
                        }
                    }
                    else
                    {
                        // Without an initializer nothing may follow the closing bracket, and the
                        // stored data is a single "00".
                        if (line.IndexOf(']') + 1 != line.Length)
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: unexpected token", lineCount));
                            isError = true;
                            return false;
                        }

                        line = "00";
                    }

                    // Bytes are claimed only after every check has passed. After the increment
                    // NumARRAY equals the new array number, so for the first array "uint8_t buf[4]
                    // = 0x0102" yields the definition line "0 0 1 4 0102".
                    numArrayBytesInUse += numBytesUsed;
                    value = varInfo.NumARRAY++;
                    preprocess.Add(String.Format("{0} {1} {2} {3} {4}", (int)PREPROCESS.ARRAY, ToHex(((int)0).ToString()), ToHex(varInfo.NumARRAY.ToString()), ToHex(numBytesUsed.ToString()), line.ToLower()));
                }
                else
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of {1} variables", lineCount, varType));
                    isError = true;
                    return false;
                }

                // The entry is appended at TotalVars; Size stays 0 for scalars, which is how
                // CheckAssignment tells scalars from arrays.
                var[varInfo.TotalVars].Name = varName;
                var[varInfo.TotalVars].Type = varType;
                var[varInfo.TotalVars].Index = value + 1;
                var[varInfo.TotalVars].Size = numBytesUsed;
                var[varInfo.TotalVars].IsDeclared = true;
                varInfo.VarNames = varInfo.VarNames + varName + " ";
                varInfo.TotalVars++;

                // Drops the type word, so the caller's CheckAssignment sees "x = 5" for "int8_t x
                // = 5"; arrays clear the line entirely because their data is already in the
                // definition line.
                if (line.Contains("=") && varType != VARTYPE.ARRAY)
                {
                    line = line.Substring(line.IndexOfAny(" \t".ToCharArray())).Trim();
                }
                else if (varType == VARTYPE.ARRAY)
                {
                    line = "";
                }
            }
            else
            {
                isError = true;
            }
            return true;
        }

        /// <summary>
        /// Checks a new name and reports the first failing rule to the status list, leaving isError
        /// to the callers. The rules are checked in this order: a single word; a letter followed by
        /// letters, digits or underscores; at most MAXNAMELEN characters; not yet declared; and not
        /// reserved.
        /// </summary>
        private bool CheckVarName(string varName)
        {
            string malformName = "^([a-zA-Z][_a-zA-Z0-9]*)$";

            // A name containing a space, as from "uint8_t a b", is reported as an unexpected
            // token.
            if (varName.Split(' ').Length > 1)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: unexpected token", lineCount));
                return false;
            }

            if (!Regex.IsMatch(varName, malformName))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable is incorrectly formatted", lineCount));
                return false;
            }

            if (varName.Length > MAXNAMELEN)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable exceeds maximum name length ({1})", lineCount, MAXNAMELEN));
                return false;
            }

            if (varInfo.VarNames.Contains(" " + varName + " "))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable '{1}' has already been declared", lineCount, varName));
                return false;
            }

            if (keywords.Contains(" " + varName.ToLower() + " ") || functions.Contains(" " + varName.ToLower() + " "))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: '{1}' is a reserved keyword or function name", lineCount, varName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compiles an if block whose header is in the line field. The condition emits a compare
        /// and a placeholder jump past the true branch. The method then reads the following lines
        /// itself, compiling each through ReadScript(true) until endif, and patches jump targets to
        /// the current op.Count once they are known. It returns false only for structural errors;
        /// errors in body lines set isError through ReadScript.
        /// </summary>
        private bool IfStatement()
        {
            int conditional;
            int equal = 0;
            bool elseCase = false;
            string[] words;

            // The condition runs from after the first '(' to the character before the last, so the
            // line is expected to end with ')'; e.g. "if(a==1)" gives "a==1".
            if (line.Contains("(") && line.Contains(")") && line.IndexOf("(") < line.IndexOf(")"))
            {
                line = line.Substring(line.IndexOf("(") + 1, line.Length - line.IndexOf("(") - 2);
            }
            else
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: parentheses mismatch", lineCount));
                isError = true;
                return false;
            }

            // conditional is the position of the placeholder jump, or -1 if the condition failed;
            // the body is still consumed up to endif so that reading resumes after it.
            conditional = CheckCondition(line);

            while ((line = fin.ReadLine()) != null)
            {
                lineCount++;
                RemoveComments();
                line = line.Trim();

                if (line == "")
                {
                    continue;
                }

                // BlockEnd would flush and clear op, which holds the pending jump positions, so it
                // is refused inside conditionals.
                if ((line.Trim().ToLower()).StartsWith("blockend("))
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: BlockEnd not allowed within a conditional", lineCount));
                    return false;
                }

                // At endif the jump to patch depends on whether an else was seen: the else's JMP
                // skips the false branch, otherwise the conditional jump skips the true branch,
                // and either now points at op.Count. Example: CMP at 5, JNE at 6 and body at 7 and
                // 8; endif rewrites "14 0" at 6 to "14 9".
                if (line.Trim().ToLower() == "endif")
                {
                    if (elseCase)
                    {
                        if (equal != -1)
                        {
                            words = op[equal].Split(' ');
                            words[1] = op.Count.ToString();
                            op[equal] = String.Join(" ", words);
                        }
                    }
                    else if (conditional != -1)
                    {
                        words = op[conditional].Split(' ');
                        words[1] = op.Count.ToString();
                        op[conditional] = String.Join(" ", words);
                    }

                    return true;
                }
                else if (line.Trim().ToLower() == "else")
                {
                    // else emits an unconditional JMP that endif will aim later, then aims the
                    // conditional jump just past it, at the first opcode of the else branch.
                    elseCase = true;

                    InsertOpcode(((int)OPCODE.JMP).ToString() + " " + ((uint)0).ToString());
                    equal = op.Count - 1;

                    if (conditional != -1)
                    {
                        words = op[conditional].Split(' ');
                        words[1] = op.Count.ToString();
                        op[conditional] = String.Join(" ", words);
                    }
                }
                else if (line.Trim().ToLower() == "break")
                {
                    // A break inside an if belongs to the innermost enclosing for; its placeholder
                    // is recorded with that loop's depth and patched at that loop's exitfor.
                    if (forCount > -1)
                    {
                        InsertOpcode(((int)OPCODE.JMP).ToString() + " " + ((uint)0).ToString());
                        breaks.Add(new breakClass(op.Count - 1, forCount));
                    }
                    else
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: break found outside of a for loop", lineCount));
                        return false;
                    }
                }
                else
                {
                    // Any other line, including a nested if or for, is compiled as one line;
                    // nested blocks read their own lines before returning.
                    ReadScript(true);
                }
            }

            // The input ended before endif.
            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: endif not found", lineCount));
            return false;
        }

        /// <summary>
        /// Compiles for(init; condition; increment) followed by body lines up to exitfor. The init
        /// clause runs once before the loop top, and the condition is re-evaluated at the top on
        /// each pass. The increment is compiled at exitfor just before the jump back to the top.
        /// The conditional exit and any break jumps are then aimed at the opcode after the loop.
        /// </summary>
        private bool ForLoop()
        {
            int condLineNum = -1;
            int i, incLineNum;
            // Header line number, restored while the increment clause is compiled so that its
            // errors point at the for line.
            int file = lineCount;
            string[] words;
            bool noCond = false;
            int addr;

            // Entering a loop: depth 0 is the outermost.
            forCount++;

            if (line.Contains("(") && line.Contains(")") && line.IndexOf("(") < line.IndexOf(")"))
            {
                // Same slicing as IfStatement, from after '(' to the character before the last,
                // then trimmed.
                line = line.Substring(line.IndexOf("(") + 1, line.Length - line.IndexOf("(") - 2).Trim();
            }
            else
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: parentheses mismatch", lineCount));
                isError = true;
                return false;
            }

            // Exactly two semicolons are required, and any clause may be empty.
            string[] whole = line.Split(';');
            if (whole.Length != 3)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid number of loop parameters", lineCount));
                isError = true;
                return false;
            }
            if (whole[0].Trim() != "")
            {
                if ((whole[0].Trim().ToLower()).StartsWith("blockend("))
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: BlockEnd not allowed within a loop", lineCount));
                    return false;
                }
                // The init clause is compiled as a line of its own by placing it in the line
                // field.
                line = whole[0];
                ReadScript(true);
            }

            // Loop top: the condition code starts here, so the back jump re-evaluates it.
            addr = op.Count;
            if (whole[1].Trim() != "")
            {
                // condLineNum is the position of the conditional exit jump; an empty condition
                // leaves it at -1 and makes the loop infinite unless a break leaves it.
                condLineNum = CheckCondition(whole[1]);
                noCond = false;
            }
            else
            {
                noCond = true;
            }

            while ((line = fin.ReadLine()) != null)
            {
                lineCount++;
                RemoveComments();
                line = line.Trim();

                if (line == "")
                    continue;

                if (line.Trim().ToLower().StartsWith("blockend("))
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: BlockEnd not allowed within a loop", lineCount));
                    return false;
                }

                // exitfor closes the loop: increment, back jump, then patching.
                if (line.Trim().ToLower() == "exitfor")
                {
                    if (whole[2].Trim() != "")
                    {
                        incLineNum = lineCount;
                        // Errors in the increment clause are reported on the header line.
                        lineCount = file;
                        if (whole[2].Trim().ToLower().StartsWith("blockend("))
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: BlockEnd not allowed within a loop", lineCount));
                            lineCount = incLineNum;
                            return false;
                        }
                        line = whole[2];
                        ReadScript(true);
                        lineCount = incLineNum;
                    }
                    // Jumps back to addr, the first opcode of the condition.
                    InsertOpcode(((int)OPCODE.JMP).ToString() + " " + addr.ToString());

                    // The exit jump lands on the opcode after the back jump. Example: "for(i=0;
                    // i<3; i++)" puts init at 0 and 1 and the condition at 2 to 5, with JGE at 5.
                    // The body is at 6, the increment at 7 to 9 and JMP 2 at 10, so the JGE at 5
                    // becomes "18 11".
                    if (condLineNum != -1)
                    {
                        words = op[condLineNum].Split(' ');
                        words[1] = op.Count.ToString();
                        op[condLineNum] = String.Join(" ", words);
                    }

                    // An infinite loop gets a warning unless the newest recorded break belongs to
                    // this depth; breaks from completed inner loops were removed at their own
                    // exitfor.
                    if (noCond)
                    {
                        if (breaks.Count == 0 || breaks[breaks.Count - 1].Parent != forCount)
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : WARNING: no break statement found with infinite for loop", lineCount));
                            isWarning = true;
                        }
                    }

                    // Walks the breaks from newest to oldest. Entries owned by this loop depth get
                    // the exit address. The walk stops at the first entry owned by an outer loop,
                    // and the patched entries are then removed.
                    for (i = breaks.Count - 1; i >= 0; i--)
                    {
                        if (breaks[i].Parent == forCount)
                        {
                            words = op[breaks[i].Index].Split(' ');
                            words[1] = op.Count.ToString();
                            op[breaks[i].Index] = String.Join(" ", words);
                        }
                        else
                        {
                            break;
                        }
                    }
                    breaks.RemoveRange(i + 1, breaks.Count - (i + 1));
                    
                    // Leaving the loop restores the outer depth.
                    forCount--;
                    return true;
                }
                else if (line.Trim().ToLower() == "break")
                {
                    // break emits a placeholder JMP that the exit patching at exitfor aims past
                    // the loop.
                    InsertOpcode(((int)OPCODE.JMP).ToString() + " " + ((uint)0).ToString());
                    breaks.Add(new breakClass(op.Count - 1, forCount));
                }
                else
                {
                    ReadScript(true);
                }
            }

            // The input ended before exitfor.
            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exitfor not found", lineCount));
            return false;
        }

        /// <summary>
        /// Emits code that falls through when the condition holds and returns the position of a
        /// placeholder jump taken when it does not, or -1 on failure. Each operator branch loads
        /// both sides into registers, compares them and emits the opposite jump, then frees both
        /// registers; e.g. a&lt;b emits JGE and a&gt;=b emits JLT.
        /// </summary>
        private int CheckCondition(string conditionLine)
        {
            // All whitespace is dropped first, so "a >= b" and "a>=b" split alike; two-character
            // operators are tested before the one-character ones they contain.
            conditionLine = StripWS(conditionLine);
            string argv0, argv1;
            int lreg, rreg;

            if (conditionLine.Contains("=="))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf("=="));
                argv1 = conditionLine.Substring(conditionLine.IndexOf("==") + 2);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                // Target 0 is a placeholder that IfStatement or ForLoop rewrites.
                InsertOpcode(((int)OPCODE.JNE).ToString() + " " + ((int)0).ToString());
                // Both registers are free once CMP has consumed them.
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.Contains(">="))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf(">="));
                argv1 = conditionLine.Substring(conditionLine.IndexOf(">=") + 2);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JLT).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.Contains(">"))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf(">"));
                argv1 = conditionLine.Substring(conditionLine.IndexOf(">") + 1);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JLE).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.Contains("<="))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf("<="));
                argv1 = conditionLine.Substring(conditionLine.IndexOf("<=") + 2);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JGT).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.Contains("<"))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf("<"));
                argv1 = conditionLine.Substring(conditionLine.IndexOf("<") + 1);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JGE).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.Contains("!="))
            {
                argv0 = conditionLine.Substring(0, conditionLine.IndexOf("!="));
                argv1 = conditionLine.Substring(conditionLine.IndexOf("!=") + 2);

                if ((lreg = CheckExpression(argv0)) == -1)
                    return -1;
                if ((rreg = CheckExpression(argv1)) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JEQ).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }
            else if (conditionLine.ToLower().StartsWith("rx(") || conditionLine.ToLower().StartsWith("rxhost("))
            {
                // A receive call used as a condition is compiled as the call itself followed by
                // JNE, with no CMP between them.
                CheckFunction(conditionLine);
                InsertOpcode(((int)OPCODE.JNE).ToString() + " " + ((int)0).ToString());
                return (op.Count - 1);
            }
            else if ((lreg = CheckExpression(conditionLine)) != -1)
            {
                // A bare expression counts as true when nonzero: it is compared with a loaded 0
                // and the body is skipped on JEQ, as for if(flag).
                if ((rreg = CheckExpression("0")) == -1)
                    return -1;

                InsertOpcode(((int)OPCODE.CMP).ToString() + " " + lreg + " " + rreg);
                InsertOpcode(((int)OPCODE.JEQ).ToString() + " " + ((int)0).ToString());
                globalTempReg[lreg] = false;
                globalTempReg[rreg] = false;
                return (op.Count - 1);
            }

            // Reached only when the bare-expression attempt fails as well.
            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid condition", lineCount));
            isError = true;
            return -1;
        }

        /// <summary>
        /// Linear search of the live symbol table for an exact, case-sensitive name after trimming;
        /// returns the table position, not the per-type Index, or -1.
        /// </summary>
        private int GetVarIndex(string varName)
        {
            varName = varName.Trim();
            for (int i = 0; i < varInfo.TotalVars; i++)
            {
                if (var[i].Name == varName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Parses a 0x-prefixed hex or plain decimal number into decUInt, which is left unchanged
        /// when parsing fails. The value is parsed as a long and cast to uint, which in the default
        /// unchecked context keeps only the low 32 bits, so "-5" gives 4294967291.
        /// </summary>
        private bool CheckHex(string hexString, ref uint decUInt)
        {
            long decLong;

            if (hexString.ToLower().StartsWith("0x"))
            {
                hexString = hexString.Substring(2);
                if (long.TryParse(hexString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out decLong) == false)
                {
                    return false;
                }

                decUInt = (uint)decLong;
            }
            else
            {
                if (long.TryParse(hexString, out decLong) == false)
                {
                    return false;
                }

                decUInt = (uint)decLong;
            }
            return true;
        }

        /// <summary>
        /// Converts a decimal unsigned string to lowercase hex without padding, e.g. "26" to "1a"
        /// and "5" to "5"; anything else, including negative numbers and hex text, becomes an empty
        /// string.
        /// </summary>
        private string ToHex(string value)
        {
            uint decUint;

            if (uint.TryParse(value, out decUint))
            {
                value = decUint.ToString("x");
            }
            else
            {
                value = "";
            }

            return value;
        }

        /// <summary>
        /// Removes every whitespace character, not only leading and trailing ones, so "tx ( 0x01 )"
        /// becomes "tx(0x01)".
        /// </summary>
        private string StripWS(string oldString)
        {
            StringBuilder newString = new StringBuilder();
            for (int j = 0; j < oldString.Length; j++)
            {
                if (!char.IsWhiteSpace(oldString[j]))
                {
                    newString.Append(oldString[j]);
                }
            }

            return newString.ToString();
        }

        /// <summary>
        /// Cuts the line at the first // and trims it; a // anywhere in the line starts a comment.
        /// </summary>
        private void RemoveComments()
        {
            if (line.Contains("//"))
            {
                line = line.Substring(0, line.IndexOf("//"));
            }
            line = line.Trim();
        }

        /// <summary>
        /// Checks a function-call line and emits its opcode, returning false after reporting an
        /// error. The name comes from before the first '(' with whitespace removed and lowercased.
        /// Each function needs a fixed argument count, tested in the dispatch conditions. Several
        /// branches reuse numLength, first as the argument count and then as the parsed value that
        /// becomes the opcode operand.
        /// </summary>
        private bool CheckFunction(string functionLine)
        {
            int file, array;
            uint numLength, resetFile = 0, resetArray = 0;
            string functName = StripWS(functionLine.Substring(0, functionLine.IndexOf("("))).ToLower();
            // After the surrounding parentheses are removed, the arguments are split on commas, and
            // an empty argument such as in "tx(,)" is rejected.
            string arg = StripWS(functionLine.Substring(functionLine.IndexOf("(")));
            string[] argv;

            // Once whitespace is gone the argument text must start and end with parentheses; the
            // Substring then drops those two characters, e.g. "(a,b)" to "a,b".
            string regExpFunct = "^(\\(.*\\))$";
            if (Regex.IsMatch(arg, regExpFunct))
            {
                arg = arg.Substring(arg.IndexOf("(") + 1, arg.Length - 2);
            }
            else
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: argument syntax", lineCount));
                isError = true;
                return false;
            }

            argv = arg.Split(',');
            // The loop leaves numLength equal to the argument count; "f()" yields one empty
            // argument and is rejected as missing.
            for (numLength = 0; numLength < argv.Length; numLength++)
            {
                if (argv[numLength] == "")
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: missing argument", lineCount));
                    isError = true;
                    return false;
                }
            }

            // group and config register the named file, adding a definition line on first use, and
            // emit its list position.
            if (functName == "group" && numLength == 1)
            {
                file = FileSetup(arg);
                InsertOpcode(((int)OPCODE.GRP).ToString() + " " + file.ToString());
            }
            else if (functName == "delay" && numLength == 1)
            {
                // delay takes one decimal or 0x number and emits it as the DLAY operand.
                if (CheckHex(arg, ref numLength) == false)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid delay value", lineCount));
                    isError = true;
                    return false;
                }

                InsertOpcode(((int)OPCODE.DLAY).ToString() + " " + numLength.ToString());
            }
            else if (functName == "tx" && numLength == 1)
            {
                // tx and txhost accept a message literal or a variable and differ only in the
                // opcode emitted.
                TxMessage(arg, false);
            }
            else if (functName == "txhost" && numLength == 1)
            {
                TxMessage(arg, true);
            }
            else if (functName == "rx" && numLength > 1 && numLength < 5)
            {
                // rx and rxhost take two to four arguments: message, timeout, and optionally a
                // receive buffer and a mask.
                RxMessage(argv, false);
            }
            else if (functName == "rxhost" && numLength > 1 && numLength < 5)
            {
                RxMessage(argv, true);
            }
            else if (functName == "config" && numLength == 1)
            {
                file = FileSetup(arg);
                InsertOpcode(((int)OPCODE.CONF).ToString() + " " + file.ToString());
            }
            else if (functName == "opmode" && numLength == 1)
            {
                // Exact text comparison: only these four spellings pass, so "0x0c" or "12" are
                // rejected; the accepted ones parse to 0, 3, 12 and 15.
                if (arg != "0x00" && arg != "0x03" && arg != "0x0C" && arg != "0x0F")
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid mode value", lineCount));
                    isError = true;
                    return false;
                }

                CheckHex(arg, ref numLength);
                InsertOpcode(((int)OPCODE.MODE).ToString() + " " + numLength.ToString());
            }
            else if (functName == "trigger" && numLength == 1)
            {
                // trigger accepts only 0 or 1, in decimal or 0x form.
                if (CheckHex(arg, ref numLength) == false || numLength < 0 || numLength > 1)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid trigger value", lineCount));
                    isError = true;
                    return false;
                }

                InsertOpcode(((int)OPCODE.TRIG).ToString() + " " + numLength.ToString());
            }
            else if (functName == "blockend" && numLength <= 2)
            {
                // BlockEnd's first argument, 0 or 1, says whether to forget registered files; the
                // optional second, 0 by default, says whether to drop all arrays instead of only
                // message arrays.
                if (CheckHex(argv[0], ref resetFile) == false || resetFile < 0 || resetFile > 1)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid reset value", lineCount));
                    isError = true;
                    return false;
                }

                if (argv.Length > 1 && (CheckHex(argv[1], ref resetArray) == false || resetArray < 0 || resetArray > 1))
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid reset value", lineCount));
                    isError = true;
                    return false;
                }

                // ResetBlock also writes out the current block.
                ResetBlock(resetFile, resetArray);
            }
            else if (functName == "setled" && numLength == 1)
            {
                if (CheckHex(arg, ref numLength) == false || numLength < 0 || numLength > 1)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid LED value", lineCount));
                    isError = true;
                    return false;
                }
                InsertOpcode(((int)OPCODE.LED).ToString() + " " + numLength.ToString());
            }
            else if (functName == "fileopen" && numLength == 2)
            {
                // The access argument, 0 to 2, is cast directly to ACCESSTYPE as READ, WRITE or
                // APPEND.
                if (CheckHex(argv[1], ref numLength) == false || numLength < 0 || numLength > 2)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid file access type", lineCount));
                    isError = true;
                    return false;
                }

                // FileSetup registers the name if it is new, so fileopen can introduce a file
                // without a prior group or config.
                if ((file = FileSetup(argv[0])) == -1)
                {
                    return false;
                }

                // A registered file can be opened only while its state is NONE, that is, never
                // opened or closed again since.
                if (this.file[file].AccessType != ACCESSTYPE.NONE)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file already open", lineCount));
                    isError = true;
                    return false;
                }

                this.file[file].AccessType = (ACCESSTYPE)numLength;
                InsertOpcode(((int)OPCODE.FOPEN).ToString() + " " + file.ToString() + " " + numLength.ToString());
            }
            else if (functName == "fileseek" && numLength == 3)
            {
                // The seek, read, write and close forms look the name up without registering it; a
                // result equal to the list count means the name is not registered in this block.
                if ((file = GetFileIndex(argv[0])) == -1)
                {
                    return false;
                }

                if (file == this.file.Count)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not open", lineCount));
                    isError = true;
                    return false;
                }

                if (CheckHex(argv[1], ref numLength) == false)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid offset", lineCount));
                    isError = true;
                    return false;
                }

                // The origin argument must be 0, 1 or 2; the offset may be any number.
                if (CheckHex(argv[2], ref resetFile) == false || resetFile < 0 || resetFile > 2)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid starting position", lineCount));
                    isError = true;
                    return false;
                }

                InsertOpcode(((int)OPCODE.FSEEK).ToString() + " " + file.ToString() + " " + numLength.ToString() + " " + resetFile.ToString());
            }
            else if (functName == "fileread" && numLength == 4)
            {
                if ((file = GetFileIndex(argv[0])) == -1)
                {
                    return false;
                }

                if (file == this.file.Count)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not open", lineCount));
                    isError = true;
                    return false;
                }

                if (this.file[file].AccessType != ACCESSTYPE.READ)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not opened for reading", lineCount));
                    isError = true;
                    return false;
                }

                // The second argument must name an array, and its array number goes into the
                // opcode.
                if (GetVarIndex(argv[1]) == -1 || var[GetVarIndex(argv[1])].Type != VARTYPE.ARRAY)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable is undeclared or not of type {1}", lineCount, VARTYPE.ARRAY));
                    isError = true;
                    return false;
                }

                // The third and fourth arguments are expressions; their registers are named in
                // FREAD and freed after it.
                int tempReg1 = CheckExpression(argv[2]);
                int tempReg2 = CheckExpression(argv[3]);
                if (tempReg1 == -1 || tempReg2 == -1)
                {
                    return false;
                }
                InsertOpcode(((int)OPCODE.FREAD).ToString() + " " + var[GetVarIndex(argv[1])].Index.ToString() + " " + tempReg1 + " " + tempReg2 + " " + file);
                globalTempReg[tempReg1] = false;
                globalTempReg[tempReg2] = false;
            }
            else if (functName == "filewrite" && numLength == 4)
            {
                if ((file = GetFileIndex(argv[0])) == -1)
                {
                    return false;
                }

                if (file == this.file.Count)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not open", lineCount));
                    isError = true;
                    return false;
                }

                // Writing needs a file opened for WRITE or APPEND.
                if (this.file[file].AccessType != ACCESSTYPE.WRITE && this.file[file].AccessType != ACCESSTYPE.APPEND)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not opened for writing or appending", lineCount));
                    isError = true;
                    return false;
                }

                if (GetVarIndex(argv[1]) == -1 || var[GetVarIndex(argv[1])].Type != VARTYPE.ARRAY)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable is undeclared or not of type {1}", lineCount, VARTYPE.ARRAY));
                    isError = true;
                    return false;
                }

                int tempReg1 = CheckExpression(argv[2]);
                int tempReg2 = CheckExpression(argv[3]);
                if (tempReg1 == -1 || tempReg2 == -1)
                {
                    return false;
                }
                InsertOpcode(((int)OPCODE.FWRITE).ToString() + " " + var[GetVarIndex(argv[1])].Index.ToString() + " " + tempReg1 + " " + tempReg2 + " " + file);
                globalTempReg[tempReg1] = false;
                globalTempReg[tempReg2] = false;
            }
            else if (functName == "fileclose" && numLength == 1)
            {
                if ((file = GetFileIndex(arg)) == -1)
                {
                    return false;
                }

                if (file == this.file.Count)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file not open", lineCount));
                    isError = true;
                    return false;
                }

                InsertOpcode(((int)OPCODE.FCLOSE).ToString() + " " + file.ToString());
                // The file stays registered, still counting towards MAXFILES, and may be opened
                // again.
                this.file[file].AccessType = ACCESSTYPE.NONE;
            }
            else if (functName == "getbytecount" && numLength == 1)
            {
                // getbytecount takes a scalar or an indexed array element; a bare array name is
                // refused below.
                regExpFunct = "^([_a-zA-Z0-9]+[ \t]*\\[.+\\])";
                if (Regex.IsMatch(arg, regExpFunct))
                {
                    if ((array = GetVarIndex(arg.Substring(0, arg.IndexOf('[')))) == -1)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: undeclared variable '{1}'", lineCount, arg.Substring(0, arg.IndexOf('['))));
                        isError = true;
                        return false;
                    }

                    // The text between the first '[' and the final character is the index
                    // expression.
                    string indexStr = arg.Substring(arg.IndexOf('[') + 1);
                    indexStr = indexStr.Substring(0, indexStr.Length - 1);
                    int tempReg1 = CheckExpression(indexStr);
                    if (tempReg1 == -1)
                    {
                        return false;
                    }
                    // The indexed FBYTE form carries type, array number and index register; the
                    // scalar form carries only type and Index.
                    InsertOpcode(((int)OPCODE.FBYTE).ToString() + " " + ((int)var[array].Type).ToString() + " " + var[array].Index.ToString() + " " + tempReg1);
                    globalTempReg[tempReg1] = false;
                }
                else
                {
                    if ((array = GetVarIndex(arg)) == -1)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: undeclared variable '{1}'", lineCount, arg));
                        isError = true;
                        return false;
                    }

                    if (var[array].Type == VARTYPE.ARRAY)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array index not found", lineCount));
                        isError = true;
                        return false;
                    }
                    InsertOpcode(((int)OPCODE.FBYTE).ToString() + " " + ((int)var[array].Type).ToString() + " " + var[array].Index.ToString());
                }
            }
            else
            {
                // An unknown name, or an argument count that matches no branch, lands here.
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid function or wrong number of arguments", lineCount));
                isError = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compiles an expression strictly left to right with no precedence. The first operand goes
        /// into lreg and each further operand into a second register; the operation is emitted on
        /// lreg, which carries the result, and the second register is freed. e.g. "a+2*3" computes
        /// (a+2)*3. Returns the result register, which the caller must free, or -1.
        /// </summary>
        private int CheckExpression(string exp)
        {
            int lreg, rreg;
            optypeStruct optype = optypeStruct.ADD;

            if ((lreg = GetExpToken(ref exp)) == -1)
            {
                return -1;
            }

            // GetExpToken stops at an operator outside brackets, so what remains is either empty
            // or starts with one.
            while (exp != String.Empty && (exp[0] == '+' || exp[0] == '-' || exp[0] == '*' ||
                exp[0] == '/' || exp[0] == '%' || exp[0] == '&' || exp[0] == '|' || exp[0] == '^' ||
                exp[0] == '<' || exp[0] == '>'))
            {
                if (exp[0] == '+')
                {
                    optype = optypeStruct.ADD;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '-')
                {
                    optype = optypeStruct.SUB;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '*')
                {
                    optype = optypeStruct.MUL;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '/')
                {
                    optype = optypeStruct.DIV;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '%')
                {
                    optype = optypeStruct.MOD;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '&')
                {
                    optype = optypeStruct.AND;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '|')
                {
                    optype = optypeStruct.OR;
                    exp = exp.Substring(1);
                }
                else if (exp[0] == '^')
                {
                    optype = optypeStruct.XOR;
                    exp = exp.Substring(1);
                }
                else if (exp.Length >= 2 && exp[0] == '<' && exp[1] == '<')
                {
                    // Shifts need a doubled character; a single '<' or '>' matches no branch and
                    // leaves the string unconsumed, so the next GetExpToken fails with a
                    // missing-operand error.
                    optype = optypeStruct.BSL;
                    exp = exp.Substring(2);
                }
                else if (exp.Length >= 2 && exp[0] == '>' && exp[1] == '>')
                {
                    optype = optypeStruct.BSR;
                    exp = exp.Substring(2);
                }
                
                if ((rreg = GetExpToken(ref exp)) == -1)
                {
                    return -1;
                }

                if (optype == optypeStruct.ADD)
                {
                    InsertOpcode(((int)OPCODE.ADD).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.SUB)
                {
                    InsertOpcode(((int)OPCODE.SUB).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.MUL)
                {
                    InsertOpcode(((int)OPCODE.MUL).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.DIV)
                {
                    InsertOpcode(((int)OPCODE.DIV).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.MOD)
                {
                    InsertOpcode(((int)OPCODE.MOD).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.AND)
                {
                    InsertOpcode(((int)OPCODE.AND).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.OR)
                {
                    InsertOpcode(((int)OPCODE.OR).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.XOR)
                {
                    InsertOpcode(((int)OPCODE.XOR).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.BSL)
                {
                    InsertOpcode(((int)OPCODE.BSL).ToString() + " " + lreg + " " + rreg);
                }
                else if (optype == optypeStruct.BSR)
                {
                    InsertOpcode(((int)OPCODE.BSR).ToString() + " " + lreg + " " + rreg);
                }
                // The right operand's register is free as soon as the operation is emitted, while
                // lreg stays taken for the next step.
                globalTempReg[rreg] = false;
            }
            return lreg;
        }

        /// <summary>
        /// Reads one operand from the front of exp, loads it into a freshly claimed register and
        /// returns that register, or -1 after reporting an error; exp is advanced past the operand.
        /// An operand is a declared variable, an array element whose index is itself an expression,
        /// or a number. A leading ~ adds an INV after the load.
        /// </summary>
        private int GetExpToken(ref string exp)
        {
            int i, temp;
            uint value = 0;
            int tempRegArray = 0;
            int level = 0;
            bool invert;
            string arrayIndex = "";
            string subStr;

            // Used only to choose the error message when the operand is not found.
            string regExpVarName = "^([a-zA-Z][_a-zA-Z0-9]*(\\[.+\\])?)$";
            string regExpMisc = "^([_a-zA-Z0-9]+[ \t]*\\[.+\\])$";

            // The operand ends at the first operator outside brackets; level tracks bracket depth,
            // so "buf[i+1]" stays one operand.
            for (i = 0; i < exp.Length; i++)
            {
                if (exp[i] == '[')
                {
                    level++;
                }
                else if (exp[i] == ']')
                {
                    level--;
                }

                // A leading '-' before a non-letter is kept as a sign, and the index skips the
                // next character, so "-5+3" yields the operand "-5". Before a letter the scan
                // stops at once, which is then reported as a missing operand.
                if (i == 0 && exp[i] == '-')
                {
                    if (i + 1 < exp.Length && !Char.IsLetter(exp[i + 1]))
                    {
                        i++;
                    }
                    else
                    {
                        break;
                    }
                }
                else if (level == 0 && (exp[i] == '+' || exp[i] == '*' || exp[i] == '/' ||
                         exp[i] == '&' || exp[i] == '|' || exp[i] == '^' || exp[i] == '<' || 
                         exp[i] == '>' || exp[i] == '%' || exp[i] == '-')) 
                {
                    break;
                }
            }

            // i is 0 when exp is empty or starts with an operator.
            if (i == 0)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid or missing operand", lineCount));
                isError = true;
                return -1;
            }

            subStr = StripWS(exp.Substring(0, i));
            // For an indexed element the index expression is compiled first and claims its own
            // register, and only the base name is kept for the lookup; arrayIndex keeps the raw
            // text for a constant bounds check.
            if (Regex.IsMatch(subStr, regExpMisc))
            {
                arrayIndex = subStr.Substring(subStr.IndexOf("[") + 1, subStr.LastIndexOf("]") - subStr.IndexOf("[") - 1);
                if ((tempRegArray = CheckExpression(arrayIndex)) == -1)
                    return -1;

                subStr = subStr.Substring(0, subStr.IndexOf("["));
            }

            // The remaining text starts at the operator or is empty.
            exp = exp.Substring(i);

            // The search loop exits on the first free slot, so the first free register is always
            // chosen. It runs to MAXTEMPVARS only when every register is taken.
            for (temp = 0; temp < MAXTEMPVARS; temp++)
            {
                if (!globalTempReg[temp])
                    break;
            }

            if (temp == MAXTEMPVARS)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: memory overflow", lineCount));
                isError = true;
                return -1;
            }

            // The ~ is removed before the lookup and honoured with an INV on the loaded register.
            if (subStr.StartsWith("~"))
            {
                invert = true;
                subStr = subStr.Substring(1);
            }
            else
            {
                invert = false;
            }

            for (i = 0; i < varInfo.TotalVars; i++)
            {
                if (var[i].Name == subStr)
                {
                    if (var[i].Type == VARTYPE.ARRAY)
                    {
                        // Only an index that parses as a number is bounds-checked at compile time;
                        // e.g. buf[4] on a 4-byte array fails, since the valid indexes are 0 to 3.
                        if (CheckHex((arrayIndex), ref value) == true)
                        {
                            if (value < 0 || value >= var[i].Size)
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array index out of bounds", lineCount));
                                isError = true;
                                return -1;
                            }
                        }
                        
                        // The element load names the index register, which is then freed; the
                        // value register stays claimed.
                        InsertOpcode(((int)OPCODE.LDVAR).ToString() + " " + ((int)var[i].Type).ToString() + " " + var[i].Index.ToString() + " " + tempRegArray + " " + temp);
                        globalTempReg[tempRegArray] = false;
                    }
                    else
                    {
                        InsertOpcode(((int)OPCODE.LDVAR).ToString() + " " + ((int)var[i].Type).ToString() + " " + var[i].Index.ToString() + " " + temp);
                    }

                    if (invert)
                    {
                        InsertOpcode(((int)OPCODE.INV).ToString() + " " + temp);
                    }

                    globalTempReg[temp] = true;
                    return temp;
                }
            }

            // A number such as "0x1F" or "-5" is emitted as LDVAL with its decimal value, which
            // WriteData turns into hex; "-5" loads 4294967291 and is written as fffffffb.
            if (subStr != "" && CheckHex(subStr, ref value))
            {
                InsertOpcode(((int)OPCODE.LDVAL).ToString() + " " + value.ToString() + " " + temp);
                if (invert)
                {
                    InsertOpcode(((int)OPCODE.INV).ToString() + " " + temp);
                }

                globalTempReg[temp] = true;
                return temp;
            }

            // The error message depends on the operand's form: a non-letter start, a well-formed
            // but unknown name, or anything else.
            if (subStr.Length > 0 && !Char.IsLetter(subStr[0]))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid operand", lineCount));
            }
            else if (subStr.Length > 0 && Regex.IsMatch(subStr, regExpVarName))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: undeclared variable '{1}'", lineCount, subStr));
            }
            else
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: unexpected token", lineCount));
            }
            
            isError = true;
            return -1;
        }

        /// <summary>
        /// Compiles "target = expression", "target++" or "target--", where the target is a scalar
        /// or an array element with an index expression. The value is computed into a register and
        /// stored with STREG, which also names the index register for array elements. Every
        /// register used is freed before returning true.
        /// </summary>
        private bool CheckAssignment(string assignLine)
        {
            int i;
            uint value = 0;
            int rreg, lreg = -1;
            string eqSign;
            string lnStr = "";
            string varName, rvalStr;

            // A target followed by '=' at the start of the line; the rest of the line is not
            // matched here.
            string regExpVarName = "^([_a-zA-Z0-9]+[ \t]*(\\[.+\\])?[ \t]*=)";
            // A whole-line increment or decrement.
            string regExpVarUnary = "^([_a-zA-Z0-9]+(\\[.+\\])?(\\+\\+|--))$";
            string regExpArray = "^([_a-zA-Z0-9]+[ \t]*\\[.+\\])$";

            if (!Regex.IsMatch(assignLine, regExpVarName) && !Regex.IsMatch(assignLine, regExpVarUnary))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid assignment", lineCount));
                isError = true;
                return false;
            }

            // The unary forms apply only when the line has no '='.
            if (assignLine.Contains("++") && !assignLine.Contains("="))
            {
                eqSign = "++";
            }
            else if (assignLine.Contains("--") && !assignLine.Contains("="))
            {
                eqSign = "--";
            }
            else
            {
                eqSign = "=";
            }

            // Target text before the operator, e.g. "buf[i]" from "buf[i] = 7".
            varName = assignLine.Substring(0, assignLine.IndexOf(eqSign)).Trim();
            if (Regex.IsMatch(varName, regExpArray))
            {
                // The index expression is compiled before the right-hand side, so its register
                // lreg is claimed first and freed after the store.
                lnStr = varName.Substring(varName.IndexOf("[") + 1, varName.LastIndexOf("]") - varName.IndexOf("[") - 1).Trim();
                if ((lreg = CheckExpression(lnStr)) == -1)
                {
                    return false;
                }
                varName = varName.Substring(0, varName.IndexOf("[")).Trim();
                // Indexing a scalar is refused; scalars have Size 0.
                if (GetVarIndex(varName) != -1 && var[GetVarIndex(varName)].Size == 0)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: variable '{1}' not declared as array", lineCount, varName));
                    isError = true;
                    return false;
                }
            }

            // Right-hand side after '='; the unary forms do not use this text.
            rvalStr = assignLine.Substring(assignLine.IndexOf(eqSign) + 1).Trim();

            // The space-padded name list confirms the target is declared; message arrays have no
            // name and never match.
            if (varInfo.VarNames.Contains(" " + varName + " "))
            {
                // An array target without an index is refused, since lreg is still -1.
                if (var[GetVarIndex(varName)].Size != 0 && lreg == -1)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: missing array index", lineCount));
                    isError = true;
                    return false;
                }

                for (i = 0; i < varInfo.TotalVars; i++)
                {
                    if (var[i].Name == varName)
                    {
                        // ++ loads the variable, increments the register and falls through to the
                        // common store; e.g. for a uint8_t x with Index 1, "x++" emits LDVAR 0 1
                        // r, INC r and STREG r 0 1.
                        if (eqSign == "++")
                        {
                            if ((rreg = CheckExpression(varName)) == -1)
                            {
                                return false;
                            }

                            InsertOpcode(((int)OPCODE.INC).ToString() + " " + rreg.ToString());
                        }
                        else if (eqSign == "--")
                        {
                            if ((rreg = CheckExpression(varName)) == -1)
                            {
                                return false;
                            }

                            InsertOpcode(((int)OPCODE.DEC).ToString() + " " + rreg.ToString());
                        }
                        else if ((rreg = CheckExpression(rvalStr)) == -1)
                        {
                            return false;
                        }

                        // Constant indexes are bounds-checked as in GetExpToken.
                        if (var[i].Type == VARTYPE.ARRAY)
                        {
                            if (CheckHex(lnStr, ref value))
                            {
                                if (value < 0 || value >= var[i].Size)
                                {
                                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array index out of bounds", lineCount));
                                    isError = true;
                                    return false;
                                }
                            }
                            InsertOpcode(((int)OPCODE.STREG).ToString() + " " + rreg.ToString() + " " + ((int)var[i].Type).ToString() + " " + var[i].Index + " " + lreg);
                            globalTempReg[lreg] = false;
                        }
                        else
                        {
                            // Example: with x the first uint8_t and a the first uint16_t, "x = a +
                            // 1" emits "22 2 1 0", "23 1 1", "26 0 1" and "24 0 0 1", using
                            // registers 0 and 1.
                            InsertOpcode(((int)OPCODE.STREG).ToString() + " " + rreg.ToString() + " " + ((int)var[i].Type).ToString() + " " + var[i].Index.ToString());
                        }

                        globalTempReg[rreg] = false;
                        return true;
                    }
                }
            }

            // Reached when the name is not in the declared list.
            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: undeclared variable '{1}'", lineCount, varName));
            isError = true;
            return false;
        }

        /// <summary>
        /// Emits TX or TXHST naming an array. A variable name uses that variable's array number.
        /// Any other argument is a literal hex message: it is reused if already seen in this block,
        /// or else stored as a new unnamed array whose definition line puts its byte count before
        /// the data.
        /// </summary>
        private void TxMessage(string arg, bool isHost)
        {
            int file;
            uint numLength;
            int i;
            string regExpHex = "^([0-9a-f]+)$";

            arg = arg.ToLower();
            // GetVarIndex plus one is 0 only when no variable matched; otherwise file - 1 is the
            // table position.
            if ((file = GetVarIndex(arg) + 1) == 0)
            {
                if (arg.StartsWith("0x"))
                {
                    arg = arg.Substring(2);
                }

                // Looks for an identical literal already stored in this block.
                for (i = 0; i < msg.Count; i++)
                {
                    if (msg[i].Message == arg)
                    {
                        break;
                    }
                }

                if (i != msg.Count)
                {
                    file = msg[i].Index;
                }
                else
                {
                    if (varInfo.NumARRAY >= MAXARRAY)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of {1} variables", lineCount, VARTYPE.ARRAY));
                        isError = true;
                        return;
                    }

                    if (!Regex.IsMatch(arg, regExpHex))
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: message contains invalid character(s)", lineCount));
                        isError = true;
                        return;
                    }

                    if (arg.Length % 2 != 0)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: message must contain an even number of characters", lineCount));
                        isError = true;
                        return;
                    }

                    // A stored message takes its bytes plus one for the count, e.g. 3 bytes claim
                    // 4.
                    if (numArrayBytesInUse + (arg.Length / 2) + 1 > ARRAYMEM)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array memory overflow ({1} bytes max per block)", lineCount, ARRAYMEM));
                        isError = true;
                        return;
                    }

                    numLength = (uint)arg.Length / 2;
                    numArrayBytesInUse += numLength + 1;
                    // Definition line: array number NumARRAY + 1, size as bytes + 1, then the byte
                    // count in hex followed directly by the message digits; for a three-byte
                    // message the size field is 4 and the data field starts with 3.
                    preprocess.Add(String.Format("{0} {1} {2} {3} {4}{5}", (int)PREPROCESS.ARRAY, ToHex(((int)0).ToString()), ToHex((varInfo.NumARRAY + 1).ToString()), ToHex((numLength + 1).ToString()), ToHex(numLength.ToString()).ToString(), arg));
                    // Unnamed, undeclared entry; Size excludes the count byte, which ResetBlock
                    // adds back when releasing it.
                    var[varInfo.TotalVars].Name = "";
                    var[varInfo.TotalVars].Type = VARTYPE.ARRAY;
                    var[varInfo.TotalVars].Index = ++(varInfo.NumARRAY);
                    var[varInfo.TotalVars].Size = numLength;
                    var[varInfo.TotalVars].IsDeclared = false;
                    varInfo.TotalVars++;
                    file = varInfo.NumARRAY;
                    // Recorded so that a repeated literal maps to the same array.
                    msg.Add(new msgClass(arg, file));
                }
            }
            else
            {
                file = var[file - 1].Index;
            }

            if (isHost)
            {
                InsertOpcode(((int)OPCODE.TXHST).ToString() + " " + file);
            }
            else
            {
                InsertOpcode(((int)OPCODE.TX).ToString() + " " + file);
            }
        }

        /// <summary>
        /// Emits RX or RXHST with four operands: message array, timeout, mask array and receive
        /// buffer array, with 0 for an absent mask or buffer. argv[0] is a variable or a literal,
        /// and argv[1] is the timeout. argv[2], if present, must be a declared array. argv[3]
        /// supplies a mask only when argv[0] is a variable, while a literal message builds its mask
        /// from X wildcards.
        /// </summary>
        private void RxMessage(string[] argv, bool isHost)
        {
            int array, i;
            uint numLength = 0;
            int buffer = 0, file2 = 0;
            StringBuilder message1 = new StringBuilder();
            StringBuilder message2 = new StringBuilder();
            uint decLong;
            bool X = false;

            string regExpHex1 = "^([0-9a-fx]+)$";
            string regExpHex2 = "^([0-9a-f]+)$";

            // The timeout is parsed first, so a bad timeout is reported before any message
            // problem.
            if (CheckHex(argv[1], ref numLength) == false)
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid timeout value", lineCount));
                isError = true;
                return;
            }

            if ((array = GetVarIndex(argv[0].ToLower()) + 1) == 0)
            {
                if (argv[0].ToLower().StartsWith("0x"))
                {
                    argv[0] = argv[0].Substring(2);
                }

                // Each uppercase X is a wildcard that puts '0' in both message and mask; other
                // characters are copied into the message and put 'f' in the mask. e.g. "12XX"
                // gives message 1200 and mask ff00.
                if (argv[0].Contains("X"))
                {
                    for (i = 0; i < argv[0].Length; i++)
                    {
                        if (argv[0][i] == 'X')
                        {
                            message1.Append("0");
                            message2.Append("0");
                        }
                        else
                        {
                            message1.Append(argv[0][i]);
                            message2.Append("f");
                        }
                    }
                    X = true;
                }
                else
                {
                    message1.Append(argv[0]);
                }

                // Message and mask arrays are looked up and created as in TxMessage.
                for (i = 0; i < msg.Count; i++)
                {
                    if (msg[i].Message == message1.ToString())
                    {
                        break;
                    }
                }

                if (i != msg.Count)
                {
                    array = msg[i].Index;
                }
                else
                {
                    if (varInfo.NumARRAY >= MAXARRAY)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of {1} variables", lineCount, VARTYPE.ARRAY));
                        isError = true;
                        return;
                    }

                    if (!Regex.IsMatch(message1.ToString().ToLower(), regExpHex1))
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: message contains invalid character(s)", lineCount));
                        isError = true;
                        return;
                    }

                    if (message1.ToString().Length % 2 != 0)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: message must contain an even number of characters", lineCount));
                        isError = true;
                        return;
                    }

                    if (numArrayBytesInUse + (message1.ToString().Length / 2) + 1 > ARRAYMEM)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array memory overflow ({1} bytes max per block)", lineCount, ARRAYMEM));
                        isError = true;
                        return;
                    }

                    decLong = (uint)message1.ToString().Length / 2;
                    numArrayBytesInUse += decLong + 1;
                    preprocess.Add(String.Format("{0} {1} {2} {3} {4}{5}", (int)PREPROCESS.ARRAY, ToHex(((int)0).ToString()), ToHex((varInfo.NumARRAY + 1).ToString()), ToHex((decLong + 1).ToString()), ToHex(decLong.ToString()).ToString(), message1.ToString().ToLower()));
                    var[varInfo.TotalVars].Name = "";
                    var[varInfo.TotalVars].Type = VARTYPE.ARRAY;
                    var[varInfo.TotalVars].Index = ++(varInfo.NumARRAY);
                    var[varInfo.TotalVars].Size = decLong;
                    var[varInfo.TotalVars].IsDeclared = false;
                    varInfo.TotalVars++;
                    array = varInfo.NumARRAY;
                    msg.Add(new msgClass(message1.ToString().ToLower(), array));
                }

                // A mask array is created only when a wildcard was present.
                if (X)
                {
                    for (i = 0; i < msg.Count; i++)
                    {
                        if (msg[i].Message == message2.ToString())
                        {
                            break;
                        }
                    }

                    if (i != msg.Count)
                    {
                        file2 = msg[i].Index;
                    }
                    else
                    {
                        if (varInfo.NumARRAY >= MAXARRAY)
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of {1} variables", lineCount, VARTYPE.ARRAY));
                            isError = true;
                            return;
                        }

                        // Mask and message have equal length, so this check sizes the mask by
                        // message1's length.
                        if (numArrayBytesInUse + (message1.ToString().Length / 2) + 1 > ARRAYMEM)
                        {
                            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array memory overflow ({1} bytes max per block)", lineCount, ARRAYMEM));
                            isError = true;
                            return;
                        }

                        decLong = (uint)message2.ToString().Length / 2;
                        numArrayBytesInUse += decLong + 1;
                        preprocess.Add(String.Format("{0} {1} {2} {3} {4}{5}", (int)PREPROCESS.ARRAY, ToHex(((int)0).ToString()), ToHex((varInfo.NumARRAY + 1).ToString()), ToHex((decLong + 1).ToString()), ToHex(decLong.ToString()).ToString(), message2.ToString().ToLower()));
                        var[varInfo.TotalVars].Name = "";
                        var[varInfo.TotalVars].Type = VARTYPE.ARRAY;
                        var[varInfo.TotalVars].Index = ++(varInfo.NumARRAY);
                        var[varInfo.TotalVars].Size = decLong;
                        var[varInfo.TotalVars].IsDeclared = false;
                        varInfo.TotalVars++;
                        file2 = varInfo.NumARRAY;
                        msg.Add(new msgClass(message2.ToString().ToLower(), file2));
                    }
                }
            }
            else
            {
                // For a variable message its array number is used, and an optional fourth argument
                // names a mask variable or gives a literal mask.
                array = var[array - 1].Index;
                if (argv.Length > 3)
                {
                    if ((file2 = GetVarIndex(argv[3].ToLower()) + 1) == 0)
                    {
                        // A literal mask is lowercased but not stripped of a 0x prefix, so it must
                        // be plain hex digits.
                        message2.Append(argv[3].ToLower());

                        for (i = 0; i < msg.Count; i++)
                        {
                            if (msg[i].Message == message2.ToString())
                            {
                                break;
                            }
                        }

                        if (i != msg.Count)
                        {
                            file2 = msg[i].Index;
                        }
                        else
                        {
                            if (varInfo.NumARRAY >= MAXARRAY)
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of {1} variables", lineCount, VARTYPE.ARRAY));
                                isError = true;
                                return;
                            }

                            if (!Regex.IsMatch(message2.ToString().ToLower(), regExpHex2))
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: mask contains invalid character(s)", lineCount));
                                isError = true;
                                return;
                            }

                            if (message2.ToString().Length % 2 != 0)
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: mask must contain an even number of characters", lineCount));
                                isError = true;
                                return;
                            }

                            if (numArrayBytesInUse + (message2.ToString().Length / 2) + 1 > ARRAYMEM)
                            {
                                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: array memory overflow ({1} bytes max per block)", lineCount, ARRAYMEM));
                                isError = true;
                                return;
                            }

                            decLong = (uint)message2.ToString().Length / 2;
                            numArrayBytesInUse += decLong + 1;
                            preprocess.Add(String.Format("{0} {1} {2} {3} {4}{5}", (int)PREPROCESS.ARRAY, ToHex(((int)0).ToString()), ToHex((varInfo.NumARRAY + 1).ToString()), ToHex((decLong + 1).ToString()), ToHex(decLong.ToString()).ToString(), message2.ToString().ToLower()));
                            var[varInfo.TotalVars].Name = "";
                            var[varInfo.TotalVars].Type = VARTYPE.ARRAY;
                            var[varInfo.TotalVars].Index = ++(varInfo.NumARRAY);
                            var[varInfo.TotalVars].Size = decLong;
                            var[varInfo.TotalVars].IsDeclared = false;
                            varInfo.TotalVars++;
                            file2 = varInfo.NumARRAY;
                            msg.Add(new msgClass(message2.ToString().ToLower(), file2));
                        }
                    }
                    else
                    {
                        file2 = var[file2 - 1].Index;
                    }
                }
            }
            // The receive buffer must be a declared array; its array number becomes the last
            // operand.
            if (argv.Length > 2)
            {
                if ((buffer = GetVarIndex(argv[2])) != -1)
                {
                    if (var[buffer].Type != VARTYPE.ARRAY)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: receiving buffer must be of type {1}", lineCount, (VARTYPE.ARRAY).ToString()));
                        isError = true;
                        return;
                    }
                    buffer = var[buffer].Index;
                }
                else if (argv.Length > 2)
                {
                    // For an unknown name, the message says whether the text was even a valid
                    // name.
                    if (CheckVarName(argv[2]) == false)
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: invalid receive array argument", lineCount));
                    }
                    else
                    {
                        frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: undeclared variable '{1}'", lineCount, argv[2]));
                    }
                    isError = true;
                    return;
                }
            }

            // Operand order: message array, timeout, mask, buffer.
            string str = " " + array + " " + numLength + " " + file2 + " " + buffer;
            if (isHost)
            {
                InsertOpcode(((int)OPCODE.RXHST).ToString() + str);
            }
            else
            {
                InsertOpcode(((int)OPCODE.RX).ToString() + str);
            }
        }

        /// <summary>
        /// Returns the list position of fileName, or -1 after an error. A name seen for the first
        /// time gets a "0 1 name" definition line and NONE access. New names are refused once
        /// MAXFILES are registered in the block.
        /// </summary>
        private int FileSetup(string fileName)
        {
            int file;
            if ((file = GetFileIndex(fileName)) == -1)
            {
                return -1;
            }

            if (file == this.file.Count)
            {
                if (file >= MAXFILES)
                {
                    frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: exceeded maximum number of files ({1}) - use BlockEnd", lineCount, MAXFILES));
                    isError = true;
                    return -1;
                }
                preprocess.Add("0 " + ToHex(((int)PREPROCESS.FILE).ToString()) + " " + fileName);
                this.file.Add(new fileClass(fileName, ACCESSTYPE.NONE));
            }
            return file;
        }

        /// <summary>
        /// Checks the 8.3 form and returns the position of an exact match in the file list, or the
        /// list count when the name is new.
        /// </summary>
        private int GetFileIndex(string fileName)
        {
            int file;
            // A letter or underscore, up to seven more name characters, a dot and exactly three
            // extension characters, e.g. "data.txt"; "data.tx" and "longfilename.txt" fail.
            string regExpShort = "^([_a-zA-Z][_a-zA-Z0-9]{0,7}\\.[_a-zA-Z0-9]{3})$";

            if (fileName == "")
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file name cannot be empty", lineCount, MAXFILELEN));
                isError = true;
                return -1;
            }

            if (!Regex.IsMatch(fileName, regExpShort))
            {
                frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: file name must be in 8.3 short format", lineCount));
                isError = true;
                return -1;
            }

            for (file = 0; file < this.file.Count; file++)
            {
                if (this.file[file].Name == fileName)
                {
                    break;
                }
            }

            return file;
        }

        /// <summary>
        /// Implements BlockEnd and optionally forgets registered files. It drops message arrays, or
        /// every array when rArray is 1, and compacts the surviving entries to the front of the
        /// table. It then emits BLOCK with the next free array number and flushes the block.
        /// Scalars survive every block end.
        /// </summary>
        private void ResetBlock(uint rFile, uint rArray)
        {
            int i;
            int nTotalVars = 0;

            // With rFile 1 the file list empties, so positions and the MAXFILES count restart at
            // 0.
            if (rFile == 1)
            {
                file.Clear();
            }

            if (rArray == 1)
            {
                // Kept entries are copied down to position nTotalVars, which never passes i, so
                // one pass compacts the table.
                for (i = 0; i < varInfo.TotalVars; i++)
                {
                    if (var[i].Type != VARTYPE.ARRAY)
                    {
                        var[nTotalVars++] = var[i];
                    }
                    else
                    {
                        // Removes the name but not its trailing space, then collapses the double
                        // space, e.g. " a buf b " becomes " a b ".
                        varInfo.VarNames = varInfo.VarNames.Remove(varInfo.VarNames.IndexOf(" " + var[i].Name + " ") + 1, var[i].Name.Length);
                        varInfo.VarNames = varInfo.VarNames.Replace("  ", " ");
                        var[i].Name = null;
                        var[i].Type = VARTYPE.UINT8;
                        var[i].Index = 0;
                        var[i].Size = 0;
                        var[i].IsDeclared = false;
                    }
                }
                // All arrays are gone, so numbering and byte usage restart.
                varInfo.NumARRAY = 0;
                varInfo.TotalVars = nTotalVars;
                numArrayBytesInUse = 0;
                msg.Clear();
            }
            else
            {
                for (i = 0; i < varInfo.TotalVars; i++)
                {
                    // Declared arrays survive; having been declared before any message, they hold
                    // the lowest numbers, so once lowered NumARRAY equals the highest kept one.
                    if (var[i].Type != VARTYPE.ARRAY || var[i].IsDeclared == true)
                    {
                        var[nTotalVars++] = var[i];
                    }
                    else
                    {
                        varInfo.VarNames = varInfo.VarNames.Remove(varInfo.VarNames.IndexOf(" " + var[i].Name + " ") + 1, var[i].Name.Length);
                        varInfo.VarNames = varInfo.VarNames.Replace("  ", " ");
                        // Only unnamed message arrays reach this branch, so the array count and
                        // byte usage shrink by exactly their share, the length byte included.
                        varInfo.NumARRAY--;
                        numArrayBytesInUse -= var[i].Size + 1;
                        var[i].Name = null;
                        var[i].Type = VARTYPE.UINT8;
                        var[i].Index = 0;
                        var[i].Size = 0;
                        var[i].IsDeclared = false;
                    }
                }
                varInfo.TotalVars = nTotalVars;
                // Message literals must be stored again in the next block.
                msg.Clear();
            }
            // BLOCK carries the file-reset flag and the next array number to be assigned.
            InsertOpcode(((int)OPCODE.BLOCK).ToString() + " " + rFile + " " + (varInfo.NumARRAY + 1));
            // Flushes this block's definition and opcode lines; clearing op restarts jump
            // positions at 0, so pending breaks are discarded with it.
            WriteData();
            breaks.Clear();
            blockCount++;
        }

        /// <summary>
        /// Appends an opcode line while the block has room and counts it in the run total; at
        /// MAXOPBREAK lines the opcode is dropped and an error is raised, so positions in a block
        /// never exceed 99.
        /// </summary>
        private void InsertOpcode(string opLine)
        {
            if (op.Count < MAXOPBREAK)
            {
                opcodeCount++;
                op.Add(opLine);
                return;
            }

            frmMain.lstStatus.Items.Add(string.Format("LINE {0} : ERROR: too many opcodes in one block - use BlockEnd", lineCount));
            isError = true;
        }
    }
}
