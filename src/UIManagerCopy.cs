/*
 * Runs a photo slideshow over a world globe, fed by a list read from Firebase Realtime Database
 * and images fetched from Firebase Storage. StartWithIntro or StartWithoutIntro checks the
 * network, reads one of six "sorted" nodes into databaseList, and hands work back to the main
 * thread through UnityMainThreadDispatcher, because Firebase continuations may run elsewhere. Each
 * fetched photo becomes a sprite and a slide, and its place becomes a globe marker joined by a
 * line to the place before. After speed seconds Next advances and fetches the photo one ahead, so
 * Next, DownloadNextPhoto, GetPicFromBytes and WaitForSpeed form a loop. sprites and slides are
 * paired by index, mainIndex and x track position, and moving blocks a new move until the current
 * tween completes. The intro first fills an orbit of 48 images, while Browse instead plots every
 * location from a downloaded text file.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.IO.Compression;
using System.Globalization;

using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Firebase;
using Firebase.Database;
using Firebase.Storage;
using Firebase.Unity.Editor;
using System.Threading.Tasks;
using DG.Tweening;
using WPM;


public class UIManagerCopy : MonoBehaviour
{
    /// <summary>
    /// Offline, StartWithIntro turns these into slides in array order.
    /// </summary>
    public Sprite[] testSprites;
    public RectTransform canvas;
    /// <summary>
    /// Values of the chosen "sorted" node, each read below as a dictionary with "name", "lat" and
    /// "long" keys. It stays null until the database answers, which StartPath and NextButton check.
    /// It is assigned inside a Firebase continuation.
    /// </summary>
    List<System.Object> databaseList;
    List<System.Object> browseList;

    /// <summary>
    /// Set by both start methods before the database request, and every photo download builds its
    /// path from it.
    /// </summary>
    StorageReference storage_ref;
    /// <summary>
    /// Sprites in load order. slides holds each sprite's slide at the same index, and MoveSlides
    /// reads both lists by that shared index.
    /// </summary>
    private List<Sprite> sprites = new List<Sprite>();
    /// <summary>
    /// Index of the photo last advanced to, -1 before any. The photo fetched in advance is x + 1.
    /// </summary>
    private int x = -1;
    bool internet;
    public Text imageNameText;
    /// <summary>
    /// Holds x as it was before the last advance. Starting at -2 keeps DownloadNextPhoto from
    /// drawing a line for the very first place.
    /// </summary>
    private int previousX = -2;

    /// <summary>
    /// One entry per DownloadNextPhoto call, holding latitude in x and longitude in y. Lines join
    /// the last two entries.
    /// </summary>
    List<Vector2> latLonList = new List<Vector2>();
    List<GameObject> pathLines = new List<GameObject>();

    float offsetLeft = 40f;
    float offsetRight = -40f;

    public GameObject grid;
    public UnityEngine.UI.Image[] gridImages;
    /// <summary>
    /// A grid cell still showing this sprite counts as empty in GetPicFromBytesForGrid.
    /// </summary>
    public Sprite squareSprite;

    //CAMERA MODIFIER STUFF
    public GameObject img;
    public Transform orbitParent;
    public RectTransform menu;

    string[] photos;

    public GameObject slidePrefab;
    /// <summary>
    /// Index in sprites of the slide shown at the centre. Starting at -1 places the first added
    /// sprite to the right.
    /// </summary>
    private int mainIndex = -1;
    private int spriteCount;

    List<GameObject> slides = new List<GameObject>();

    public bool mapWithoutImages;

    /// <summary>
    /// Seconds between automatic advances. WaitForSpeed reads it when each wait begins, so a change
    /// applies from the next wait.
    /// </summary>
    private float speed = 5f;
    /// <summary>
    /// WaitForSpeed waits on play, while playing selects the button sprite. PlayPause always sets
    /// both to the same value.
    /// </summary>
    private bool play = true;
    private bool playing = true;
    /// <summary>
    /// Column and row of the last orbit cell picked, each kept within -3..3 by
    /// GetPicFromBytesForOrbit.
    /// </summary>
    private float gridIndex = -3f;
    private float gridIndexY = -3f;
    /// <summary>
    /// "column,row" keys of taken orbit cells. Nothing here removes a key, so the list only grows
    /// until the scene reloads.
    /// </summary>
    private List<string> gridSpots = new List<string>();

    /// <summary>
    /// The fades yield this once per frame.
    /// </summary>
    private YieldInstruction fadeInstruction = new YieldInstruction();

    private bool drawPathDuringBrowse;

    /// <summary>
    /// New sprites go to the right of the centre, 100 units further out per step. For example, with
    /// mainIndex 2 a sprite at index 5 has valDiff 3 and lands at x = 750, turned 90 degrees. A
    /// sprite whose index equals mainIndex stays at the origin with no rotation.
    /// </summary>
    public void AddSprite(Sprite newSprite)
    {
        sprites.Add(newSprite);
        int index = sprites.Count - 1;
        Vector3 endPos = Vector3.zero;
        Quaternion endRotation = Quaternion.identity;
        int valDiff = (index - mainIndex);


        if (index > mainIndex)
        {
            endPos = new Vector3(450f + (valDiff * 100f), 0, 270f);
            endRotation.eulerAngles = new Vector3(0f, 90f, 0f);
        }
        else if (index < mainIndex)
        {
            endPos = new Vector3(450f - (valDiff * 100f), 0, 270f);
            endRotation.eulerAngles = new Vector3(0f, -90f, 0f);
        }

        GameObject newSlide = Instantiate(slidePrefab, endPos, endRotation);
        newSlide.transform.GetChild(0).GetComponent<Image>().sprite = sprites[index];
        slides.Add(newSlide);

        // SetParent keeps the world pose by default, so position and rotation are applied again
        // after reparenting to make endPos relative to the first child. Sibling index 0 puts the
        // new slide first among its siblings.
        newSlide.transform.SetParent(transform.GetChild(0).transform);
        newSlide.transform.SetSiblingIndex(0);

        newSlide.transform.localPosition = endPos;
        newSlide.transform.rotation = endRotation;
        newSlide.transform.localScale = Vector3.one;
    }


    public Text speedText;
    public Sprite pauseButtonSprite;
    public Sprite playButtonSprite;
    public Image playPauseButtonImage;

    /// <summary>
    /// Only advances when a later sprite is already loaded. It moves x on, as OldNext does, and
    /// starts the download one past it so the next photo is fetched in advance. Offline, it only
    /// waits for the next advance.
    /// </summary>
    public void Next()
    {
        // Advances only when a later sprite is already loaded. Otherwise the call does nothing,
        // and the loop resumes when the awaited photo arrives.
        if(mainIndex + 1 < sprites.Count)
        {
            if (moving)
                return;
            
            // Raised before DownloadNextPhoto, which calls Next itself once the list is exhausted.
            // At that point this flag makes the nested call return early. It is cleared by
            // MoveSlides' tween.
            moving = true;

            previousX = x;
            x++;
            if (internet)
                DownloadNextPhoto(x + 1);
            else
                StartCoroutine(NextPhotoNoInternet());

            // mainIndex rises only after the fetch is started, so a nested Next call still passes
            // the count check and is stopped by moving.
            mainIndex++;
            MoveSlides();
            
        }
    
    }

    /// <summary>
    /// Steps back one slide without a moving check and without changing x.
    /// </summary>
    public void Previoius()
    {
        if (mainIndex - 1 >= 0)
        {
            mainIndex--;
            MoveSlides();
        }
    }

    /// <summary>
    /// Places every slide relative to mainIndex and animates it there over 0.5 s. With mainIndex 2,
    /// slide 4 goes to x = 650 facing 90, slide 0 goes to x = -650 facing -90, and slide 2 goes to
    /// the origin.
    /// </summary>
    public void MoveSlides()
    {
        for (int i = 0; i < sprites.Count; i++)
        {
            //move all the slides

            Vector3 endPos = Vector3.zero;
            Vector3 endRotation = Vector3.zero;
            int valDiff = (i - mainIndex);

            print(450f + (valDiff * 100f));

            if (i > mainIndex)
            {
                endPos = new Vector3(450f + (valDiff * 100f), 0, 270f);
                endRotation = new Vector3(0f, 90f, 0f);
            }
            else if (i < mainIndex)
            {
                endPos = new Vector3(-450f + (valDiff * 100f), 0, 270f);
                endRotation = new Vector3(0f, -90f, 0f);
            }


            GameObject slide = slides[i];
            // Afterwards, earlier slides keep ascending order and the centre slide ends last.
            // Later slides move to the front with the highest index first, because the loop visits
            // them in ascending order.
            slide.transform.SetAsLastSibling();
            if (i == mainIndex)
            {
                slide.transform.SetAsLastSibling();

                string[] splitIdentifier = new string[] { "*&*" };
                // Only the text before the first "*&*" in the sprite name is shown.
                string[] imgName = sprites[i].name.Split(splitIdentifier, System.StringSplitOptions.None);
               
                imageNameText.text = imgName[0];
            }
            else if (i > mainIndex)
            {
                slide.transform.SetAsFirstSibling();
            }
            else if (i < mainIndex)
            {
                slide.transform.SetAsLastSibling();
            }
            slide.transform.DOLocalMove(endPos, 0.5f); //animate the local position

            // Every slide's rotation has the same 0.5 s length, and each completion clears moving.
            slide.transform.DORotate(endRotation, 0.5f).OnComplete(() =>
            {
                moving = false;
            });
        }
    }

    /// <summary>
    /// A slow camera drift that runs until one of the start methods replaces it.
    /// </summary>
    void Start()
    {
        //start the camera movement
        Camera.main.transform.DOMove(new Vector3(1,1, -650), 25);
        Camera.main.transform.DORotate(Vector3.zero, 30);
    }

    /// <summary>
    /// Called when the intro camera move ends. A first photo is fetched only if the database answer
    /// has already filled databaseList.
    /// </summary>
    public void StartPath()
    {
        if (databaseList != null)
            DownloadNextPhoto(0);
        Camera.main.transform.DOMove(Vector3.one, 9f);
        StartCoroutine(DeleteImages());
    }

    /// <summary>
    /// After 7 s, this hides every active object tagged "img", while the 9 s camera move from
    /// StartPath is still running.
    /// </summary>
    IEnumerator DeleteImages()
    {
        yield return new WaitForSeconds(7);
        var imgs = GameObject.FindGameObjectsWithTag("img");

        foreach (var item in imgs)
        {
            item.SetActive(false);
        }
    }

    public void StartWithIntro()
    {
        // Stops Start's camera tweens before new ones are set, so the two don't fight.
        DOTween.KillAll();
        Camera.main.transform.DOMove(new Vector3(1, 1, -650), 45).OnComplete(() =>
        {
            StartPath();
        });
        Camera.main.transform.DORotate(Vector3.zero, 50);

        // internet is only ever set to true, never cleared here.
        if (Application.internetReachability != NetworkReachability.NotReachable)
            internet = true;

        if (!internet)
        {
            //make sprites out of the test footage and cycle through
            for (int i = 0; i < testSprites.Length; i++)
            {
                AddSprite(testSprites[i]);
            }
            // Moves to test sprite 0 and starts the timed chain, which advances through each test
            // sprite and stops at the last one.
            Next();
            return;
        }

        // Get a reference to the storage service, using the default Firebase App
        var storage = FirebaseStorage.DefaultInstance;
        // Get a reference to the storage service, using a Storage bucket URL
        storage_ref = storage.GetReferenceFromUrl("gs://YOUR_FIREBASE_PROJECT_ID.appspot.com/");

        //Set the URL to the database (this came from the firebase website, need this url to use the database)
        FirebaseApp.DefaultInstance.SetEditorDatabaseUrl("https://YOUR_FIREBASE_PROJECT_ID.firebaseio.com/");

        DatabaseReference refRoot = FirebaseDatabase.DefaultInstance.RootReference;

        //random list order
        var sortedList = "sorted" + UnityEngine.Random.Range(0, 6); //if you add "sorted" keys, update this number to the max

        //Get everything under the randomly chosen "sorted" key in the database
        FirebaseDatabase.DefaultInstance
            .GetReference(sortedList)
            .GetValueAsync().ContinueWith(task =>
            {
                //hit the database
                if (!task.IsFaulted && task.IsCompleted)
                {
                    //getting the info out
                    Dictionary<string, System.Object> dict = task.Result.Value as Dictionary<string, System.Object>;

                    //save the data in a list
                    databaseList = dict.Values.ToList();

                    // StartCoroutine must run on Unity's main thread, so the continuation queues
                    // it instead of calling it directly.
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        StartCoroutine(FillOrbit());
                    });
                }

            });
    }

    /// <summary>
    /// A public field, so a value set in the Inspector replaces this default.
    /// </summary>
    public string locationsUrl = "https://files.example/RandomResources/ROAS_PATH.txt";

    public void Browse()
    {
        imageNameText.text = "LOADING IMAGE LOCATION DATA...";
        DOTween.KillAll();
        Camera.main.transform.DOMove(Vector3.one, 2f);
        Camera.main.transform.DORotate(Vector3.zero, 3f);
        StartCoroutine(GetText());
    }

    /// <summary>
    /// Downloads the locations file, saves it to persistentDataPath/photos.txt, overwriting any
    /// previous copy, and plots one location per line.
    /// </summary>
    IEnumerator GetText()
    {
        UnityWebRequest www = new UnityWebRequest(locationsUrl);
        www.downloadHandler = new DownloadHandlerBuffer();
        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            Debug.Log(www.error);
        }
        else
        {
            // Show results as text
            string path = Application.persistentDataPath + "/photos.txt";
            File.WriteAllText(path, www.downloadHandler.text);

            photos = File.ReadAllLines(path);

            StartCoroutine(ShowAllLocations(photos));
        }
        www.Dispose();
    }

    /// <summary>
    /// Each line is "lon|!|lat". For example, "2.35|!|48.85" becomes Vector2(48.85, 2.35). Parsing
    /// with the invariant culture expects "." as the decimal separator whatever the device locale.
    /// </summary>
    IEnumerator ShowAllLocations(string[] photos2show)
    {
        int previousX = 0;
        // This local latLonList hides the field too, so browsing neither reads a slideshow's places
        // nor adds its own to them.
        List<Vector2> latLonList = new List<Vector2>();

        imageNameText.text = "BROWSING " + photos2show.Length + " LOCATIONS";
        for (int i = 0; i < photos2show.Length; i++)
        {
            string[] splitIdentifier = new string[] { "|!|" };
            string[] lonLat = photos2show[i].Split(splitIdentifier, System.StringSplitOptions.None);

            float lat = float.Parse(lonLat[1], CultureInfo.InvariantCulture);
            float lon = float.Parse(lonLat[0], CultureInfo.InvariantCulture);

            latLonList.Add(new Vector2(lat, lon));

            if (i < latLonList.Count)
            {
                AddMarker(latLonList[i]);


                if (drawPathDuringBrowse)
                {
                    if (previousX >= 0)
                    {
                        DrawLine(latLonList[previousX], latLonList[i]);
                    }
                }

                //set the camera to fly to the first locations
                if(i == 0)
                {
                    FlyToLocation(latLonList[i]);
                }

                previousX = i;
            }

            // Yields at i = 0, 100, 200 and so on, so a long file is plotted in batches of 100 per
            // frame instead of all in one frame.
            if (i % 100 == 0)
                yield return new WaitForEndOfFrame();
        }
    }

    public void ResetApp()
    {
        // Reloading scene 0 rebuilds this component, which resets every list, index and flag.
        SceneManager.LoadScene(0);
    }

    /// <summary>
    /// Same database flow as StartWithIntro, but with a short camera move and no orbit. It goes
    /// straight to fetching the first photo, and offline it does nothing beyond the camera move.
    /// </summary>
    public void StartWithoutIntro()
    {
        DOTween.KillAll();
        Camera.main.transform.DOMove(Vector3.one, 2f);
        Camera.main.transform.DORotate(Vector3.zero, 3f);

        if (Application.internetReachability != NetworkReachability.NotReachable)
            internet = true;

        if (!internet)
        {
            print("no internet!");
            return;
        }

        // Get a reference to the storage service, using the default Firebase App
        var storage = FirebaseStorage.DefaultInstance;
        // Get a reference to the storage service, using a Storage bucket URL
        storage_ref = storage.GetReferenceFromUrl("gs://YOUR_FIREBASE_PROJECT_ID.appspot.com/");

        //Set the URL to the database (this came from the firebase website, need this url to use the database)
        FirebaseApp.DefaultInstance.SetEditorDatabaseUrl("https://YOUR_FIREBASE_PROJECT_ID.firebaseio.com/");

        DatabaseReference refRoot = FirebaseDatabase.DefaultInstance.RootReference;

        var sortedList = "sorted" + UnityEngine.Random.Range(0, 6); //if you add "sorted" keys, update this number to the max

        //Get everything under the randomly chosen "sorted" key in the database
        FirebaseDatabase.DefaultInstance
            .GetReference(sortedList)
            .GetValueAsync().ContinueWith(task =>
            {
                //hit the database
                if (task.IsFaulted)
                {
                    print("database error");
                    return;
                }

                if (task.IsCompleted)
                {
                    //getting the info out
                    Dictionary<string, System.Object> dict = task.Result.Value as Dictionary<string, System.Object> ;

                    //save the data in a list
                    databaseList = dict.Values.ToList();

                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        StartCoroutine(StartDownloading());
                    });
                }

            });
    }

    /// <summary>
    /// Requests 48 photos, one per orbit cell of a 7 by 7 grid minus its centre, spaced 0.1 to 1 s
    /// apart.
    /// </summary>
    IEnumerator FillOrbit()
    {
        int photoIndex = 0;
        List<int> photoIndexes = new List<int>();

        for (int l = 0; l < 48; l++)
        {
            photoIndex = UnityEngine.Random.Range(0, databaseList.Count);
            //checking to make sure were not downloading ones that were already down loaded

            do
            {
                if (photoIndex >= databaseList.Count - 1)
                    photoIndex = 0;
                else
                    photoIndex++;
            } while (photoIndexes.Contains(photoIndex));


            photoIndexes.Add(photoIndex);

            Dictionary<string, System.Object> dict = databaseList[photoIndex] as Dictionary<string, System.Object>;

            // Create a storage reference from our storage service
            storage_ref.Child(dict["name"] + ".jpg").GetBytesAsync(10000000 * 10 * 10).ContinueWith((Task<byte[]> _task) =>
            {
                if (_task.IsFaulted || _task.IsCanceled)
                {
                    Debug.Log(_task.Exception.ToString());
                    // Uh-oh, an error occurred!
                }
                else
                {
                    // download the image
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        StartCoroutine(GetPicFromBytesForOrbit(_task.Result, "" + dict["name"]));
                    });
                }
            });

            yield return new WaitForSeconds(UnityEngine.Random.Range(.1f, 1));
        }
    }

    /// <summary>
    /// Same picking and fetching as FillOrbit, but one photo per grid cell, 0.25 s apart.
    /// </summary>
    IEnumerator FillGrid()
    {
        int photoIndex = 0;
        List<int> photoIndexes = new List<int>();
        for (int i = 0; i < gridImages.Length; i++)
        {
            photoIndex = UnityEngine.Random.Range(0, databaseList.Count);
            //checking to make sure were not downloading ones that were already down loaded

            do
            {
                if (photoIndex >= databaseList.Count - 1)
                    photoIndex = 0;
                else
                    photoIndex++;
            } while (photoIndexes.Contains(photoIndex));


            photoIndexes.Add(photoIndex);

            Dictionary<string, System.Object> dict = databaseList[photoIndex] as Dictionary<string, System.Object>;

            // Create a storage reference from our storage service
            storage_ref.Child(dict["name"] + ".jpg").GetBytesAsync(10000000 * 10 * 10).ContinueWith((Task<byte[]> _task) =>
            {
                if (_task.IsFaulted || _task.IsCanceled)
                {
                    Debug.Log(_task.Exception.ToString());
                    // Uh-oh, an error occurred!
                }
                else
                {
                    // download the image
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        StartCoroutine(GetPicFromBytesForGrid(_task.Result, "" + dict["name"]));
                    });
                }
            });

            yield return new WaitForSeconds(.25f);
        }
    }

    /// <summary>
    /// The parameter x hides the field x, so this method leaves the slide index alone.
    /// </summary>
    public void Speed(float x)
    {
        speed = x;
        speedText.text = speed.ToString() + " Sec Per Image";
    }

    /// <summary>
    /// Pausing doesn't stop a wait already running. When it ends, WaitForSpeed holds until play is
    /// set again.
    /// </summary>
    public void PlayPause()
    {
        if (!playing)
        {
            playing = true;
            play = true;
            playPauseButtonImage.sprite = pauseButtonSprite;
        }
        else
        {
            playing = false;
            play = false;
            playPauseButtonImage.sprite = playButtonSprite;
        }
    }

    // Update is called once per frame
    void Update()
    {
    }

    bool menuOpen = false;

    /// <summary>
    /// Toggles the menu between collapsed and 100 by 190, animated over 0.5 s.
    /// </summary>
    public void MenuButton()
    {
        if (menuOpen)
        {
            menuOpen = false;

            menu.DOSizeDelta(Vector2.zero, .5f);
        }
        else
        {
            menuOpen = true;

            menu.DOSizeDelta(new Vector2(100, 190), .5f);
        }
    }

    IEnumerator GetPicFromBytesForGrid(byte[] fileContents, string spriteName)
    {
        Texture2D tex = new Texture2D(1, 1);
        // LoadImage resizes the texture to the decoded image, so the 1 by 1 size is only a
        // starting size.
        tex.LoadImage(fileContents);
        Sprite sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100.0f);
        sprite.name = spriteName;

        bool attachedSprite = false;
        // Starts at a random cell and walks forward, wrapping, until it finds one still showing
        // squareSprite. It needs at least one such cell to finish.
        int randomGridImage = UnityEngine.Random.Range(0, gridImages.Length);
        //if the image is already on the grid, find a new one
        do
        {
            if (gridImages[randomGridImage].sprite == squareSprite)
            {
                gridImages[randomGridImage].sprite = sprite;
                attachedSprite = true;
            }
            else
            {
                if (randomGridImage >= gridImages.Length - 1)
                    randomGridImage = 0;
                else
                    randomGridImage++;
            }

        } while (!attachedSprite);

        yield return new WaitForEndOfFrame();
    }

    IEnumerator GetPicFromBytesForOrbit(byte[] fileContents, string spriteName)
    {
        Texture2D tex = new Texture2D(1, 1);
        tex.LoadImage(fileContents);

        // Integer Random.Range excludes 3, so the starting column and row are each -3..2.
        gridIndex = UnityEngine.Random.Range(-3, 3);
        gridIndexY = UnityEngine.Random.Range(-3, 3);
        string key = "" + gridIndex + "," + gridIndexY;

        var count = 0;
        do
        {
            // The grid has 48 usable cells, so 51 steps visit every one. If all are taken, the
            // loop stops and the last key is reused.
            if (count++ > 50) //just in case all spots are full
                break;

            gridIndex++;

            if (gridIndex > 3)
            {
                gridIndex = -3;
                gridIndexY += 1;
                if (gridIndexY > 3)
                {
                    gridIndexY = -3;
                }
            }
            // The centre cell (0,0) is skipped by moving one column right.
            if (gridIndex == 0 && gridIndexY == 0)
            {
                gridIndex++;
            }

            key = "" + gridIndex + "," + gridIndexY;
        } while (gridSpots.Contains(key));

        gridSpots.Add(key);

        Sprite sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100.0f);
        sprite.name = spriteName;

        GameObject newImg = Instantiate(img, Vector3.zero, UnityEngine.Random.rotation);
        // Cells are 120 units apart at depth 210. For example, cell (2,-1) targets (240, -120,
        // 210).
        newImg.GetComponent<OrbitImage>().endPos = new Vector3(120 * gridIndex, 120 * gridIndexY, 210);
        newImg.transform.SetParent(orbitParent);
        // The image starts at orbitParent's origin, facing a random way.
        newImg.transform.localPosition = Vector3.zero;
        newImg.GetComponentInChildren<SpriteRenderer>().sprite = sprite;

        yield return new WaitForEndOfFrame();
    }


    /// <summary>
    /// Adds the downloaded photo as a slide, then, once any move has finished, starts the timer
    /// that leads to the next Next.
    /// </summary>
    IEnumerator GetPicFromBytes(byte[] fileContents, string spriteName)
    {
        Texture2D tex = new Texture2D(1, 1);
        tex.LoadImage(fileContents);
        Sprite sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100.0f);
        sprite.name = spriteName;
        AddSprite(sprite);

        //wait until the previous photos are moved out of the way
        yield return new WaitUntil(() => !moving);//the above code can sometimes be done before the sprite is even on the screen so were waiting for it to move
        speedWaitRoutine = StartCoroutine(WaitForSpeed());
    }

    /// <summary>
    /// Offline there is nothing to fetch, so this only restarts the timer once the current move
    /// ends.
    /// </summary>
    IEnumerator NextPhotoNoInternet()
    {
        yield return new WaitUntil(() => !moving);//the above code can sometimes be done before the sprite is even on the screen so were waiting for it to move
        speedWaitRoutine = StartCoroutine(WaitForSpeed());
    }

    Coroutine speedWaitRoutine;
    bool waiting = false;
    /// <summary>
    /// waiting is true only while the speed timer runs, not while paused.
    /// </summary>
    IEnumerator WaitForSpeed()
    {
        waiting = true;
        yield return new WaitForSeconds(speed);
        waiting = false;
        yield return new WaitUntil(() => play);
        Next();
    }

    /// <summary>
    /// Example: with x = 3 and 5 sprites loaded, 3 + 2 &gt;= 5, so entry 4 is fetched instead of
    /// advancing.
    /// </summary>
    public void NextButton()
    {
        // Near the end of the loaded sprites, this fetches rather than advancing, when there is a
        // list to fetch from.
        if (x + 2 >= sprites.Count && databaseList != null)
        {
            DownloadNextPhoto(x + 1);
        }
        else
        {
            Next();
        }
    }

    bool moving = false;
    bool completedFullLoop = false;
    /// <summary>
    /// Three-panel carousel using this object's first three children. r0 slides in with the new
    /// photo and r1 slides out to the right.
    /// </summary>
    public void OldNext()
    {

        if (moving)
            return;
        moving = true;

        //literally just move the objects lol
        RectTransform r0 = transform.GetChild(0).GetComponent<RectTransform>();
        RectTransform r1 = transform.GetChild(1).GetComponent<RectTransform>();
        RectTransform r2 = transform.GetChild(2).GetComponent<RectTransform>();

        // r2 is moved onto r0's spot, and the completion later moves child 2 to the front of the
        // order.
        r2.transform.position = r0.transform.position;

        previousX = x;

    
        /// ============= +FADING BACKGROUND +==========================
        StartCoroutine(FadeIn(r0.GetComponent<Image>(), 1f));
        // Before the first photo, x is -1, so there is no outgoing panel to fade.
        if (x >= 0)
        {
            StartCoroutine(FadeOut(r1.GetComponent<Image>(), 1f));
        }
        /// ============= -FADING BACKGROUND -==========================

        x++;

        // Wraps back to the first sprite after the last one, so sprites must not be empty.
        if (x >= sprites.Count)
            x = 0;

        //download the next photo after giving time for the new photo to show
        if (internet)
        {
            DownloadNextPhoto(x + 1);
        }
        else
        {
            StartCoroutine(NextPhotoNoInternet());
        }

        r0.GetComponent<Image>().sprite = sprites[x];

        string[] splitIdentifier = new string[] { "*&*" };
        string[] imgName = sprites[x].name.Split(splitIdentifier, System.StringSplitOptions.None);
        imageNameText.text = imgName[0];

        // Kills every tween, including any running camera move, before the panel moves start.
        DOTween.KillAll();

        var newPos = new Vector2(canvas.rect.width, 0);
        r1.transform.DOLocalMove(newPos, 1);
        r0.transform.DOLocalMove(Vector2.zero, 1).OnComplete(() =>
        {
            transform.GetChild(2).SetSiblingIndex(0);
            moving = false;
        });
    }

    /// <summary>
    /// Waits one frame, then fetches the first photo.
    /// </summary>
    IEnumerator StartDownloading()
    {
        yield return new WaitForEndOfFrame();
        print("downloading");
        //download FIRST photo
        DownloadNextPhoto(0);
    }

    /// <summary>
    /// For an index inside the list, this plots the place, flies the globe there and fetches the
    /// photo. GetPicFromBytes adds the photo once the bytes arrive.
    /// </summary>
    void DownloadNextPhoto(int i)
    {
        if(i < databaseList.Count && !completedFullLoop)
        {
            Dictionary<string, System.Object> dict = databaseList[i] as Dictionary<string, System.Object>;

            // These parse with the device's current culture, unlike the browse file.
            float lat = float.Parse(dict["lat"].ToString()); //LAT
            float lon = float.Parse(dict["long"].ToString());//LONG

            latLonList.Add(new Vector2(lat, lon));
            // The place just added is entry i's, and the one added before it is the place before,
            // also where an entry is fetched again.
            AddMarker(latLonList[latLonList.Count - 1]);
            // previousX is -2 before any advance, so the first place, with only one entry, gets no
            // line. The first Next sets previousX to -1, and the next call joins entries 0 and 1.
            if(previousX + 1 >= 0)
                DrawLine(latLonList[latLonList.Count - 2], latLonList[latLonList.Count - 1]);
            FlyToLocation(latLonList[latLonList.Count - 1]);

            // Create a storage reference from our storage service
            storage_ref.Child(dict["name"] + ".jpg").GetBytesAsync(10000000 * 10 * 10).ContinueWith((Task<byte[]> _task) =>
            {
                if (_task.IsFaulted || _task.IsCanceled)
                {
                    Debug.Log(_task.Exception.ToString());
                    // Uh-oh, an error occurred!
                }
                else
                {
                    // download the image
                    UnityMainThreadDispatcher.Instance().Enqueue(() =>
                    {
                        StartCoroutine(GetPicFromBytes(_task.Result, "" + dict["name"]));
                    });
                }
            });
        }
        else
        {
            // completedFullLoop is never cleared here, so every later call skips the fetch and
            // only calls Next.
            completedFullLoop = true;
            Next();
        }
    }

    /// <summary>
    /// Raises alpha from 0 to 1 over fadeTime. With fadeTime 1, alpha is about 0.5 after half a
    /// second, and the clamp caps the last frame at 1.
    /// </summary>
    IEnumerator FadeIn(Image image, float fadeTime)
    {
        float elapsedTime = 0.0f;
        var c = image.color;
        while (elapsedTime < fadeTime)
        {
            yield return fadeInstruction;
            elapsedTime += Time.deltaTime;
            c.a = Mathf.Clamp01(elapsedTime / fadeTime);
            image.color = c;
        }
    }

    /// <summary>
    /// The mirror of FadeIn, lowering alpha from 1 to 0.
    /// </summary>
    IEnumerator FadeOut(Image image, float fadeTime)
    {
        float elapsedTime = 0.0f;
        var c = image.color;
        while (elapsedTime < fadeTime)
        {
            yield return fadeInstruction;
            elapsedTime += Time.deltaTime;
            c.a = 1f - Mathf.Clamp01(elapsedTime / fadeTime);
            image.color = c;
        }
    }

    /// <summary>
    /// Draws a green line on the globe between two places and keeps its object in pathLines.
    /// </summary>
    public void DrawLine(Vector2 latLonStart, Vector2 latLonEnd)
    {
        LineMarkerAnimator lookLine = WorldMapGlobe.instance.AddLine(latLonStart, latLonEnd, Color.green, 0f, 0f, 0.2f, 0);
        pathLines.Add(lookLine.gameObject);
    }

    /// <summary>
    /// Reads x as latitude and y as longitude, as the callers store them.
    /// </summary>
    public void FlyToLocation(Vector2 latLon)
    {
        WorldMapGlobe.instance.FlyToLocation(latLon.x, latLon.y);
    }

    public Sprite markerSprite;

    /// <summary>
    /// Converts the place to a point on the globe sphere and adds a new object carrying
    /// markerSprite there.
    /// </summary>
    public void AddMarker(Vector2 latLon)
    {
        WorldMapGlobe worldMapInstance = WorldMapGlobe.instance;
        Vector3 markerPosition = Conversion.GetSpherePointFromLatLon(latLon.x, latLon.y, 0f);
        GameObject newMarker = new GameObject();
        SpriteRenderer sR = newMarker.AddComponent<SpriteRenderer>();
        sR.sprite = markerSprite;
        worldMapInstance.AddMarker(newMarker, markerPosition, 0.015f, true, .1f, false, true);
    }

    /// <summary>
    /// r0 fills the parent with a 40-unit inset. r1 is anchored one parent width to the right with
    /// the same inset.
    /// </summary>
    public void SetAnchorsNext(RectTransform r0, RectTransform r1)
    {
        r0.anchorMax = new Vector2(1, 1);
        r0.anchorMin = new Vector2(0, 0);
        r0.offsetMax = new Vector2(-40, -40);
        r0.offsetMin = new Vector2(40, 40);

        r1.anchorMax = new Vector2(2, 1);
        r1.anchorMin = new Vector2(1, 0);
        r1.offsetMax = new Vector2(-40, -40);
        r1.offsetMin = new Vector2(40, 40);
        transform.GetChild(2).SetSiblingIndex(0);
        moving = false;
    }

    /// <summary>
    /// r1 is anchored one parent width to the left, and r2 fills the parent, both with a 40-unit
    /// inset.
    /// </summary>
    public void SetAnchorsPrev(RectTransform r1, RectTransform r2)
    {
        r1.anchorMax = new Vector2(0, 1);
        r1.anchorMin = new Vector2(-1, 0);
        r1.offsetMax = new Vector2(-40, -40);
        r1.offsetMin = new Vector2(40, 40);

        r2.anchorMax = new Vector2(1, 1);
        r2.anchorMin = new Vector2(0, 0);
        r2.offsetMax = new Vector2(-40, -40);
        r2.offsetMin = new Vector2(40, 40);
        transform.GetChild(0).SetSiblingIndex(2);
        moving = false;
    }

    /// <summary>
    /// Moves the carousel backwards. r2 slides in from the left with the previous photo, and r1
    /// slides out to the left.
    /// </summary>
    public void OldPrevious()
    {
        if (moving)
            return;

        moving = true;

        //literally just move the objects lol
        RectTransform r0 = transform.GetChild(0).GetComponent<RectTransform>();
        RectTransform r1 = transform.GetChild(1).GetComponent<RectTransform>();
        RectTransform r2 = transform.GetChild(2).GetComponent<RectTransform>();

        ///============+FADING BACKGROUND+=============
        StartCoroutine(FadeOut(r1.GetComponent<Image>(), 1f));
        StartCoroutine(FadeIn(r2.GetComponent<Image>(), 1f));
        ///============-FADING BACKGROUND-=============

        r0.transform.position = r2.transform.position;
        // Wraps to the last sprite from index 0, and also from -1 before any photo has shown.
        if (x < 1)
            x = sprites.Count - 1;
        else
            x--;
        r2.GetComponent<Image>().sprite = sprites[x];

        string[] splitIdentifier = new string[] { "*&*" };
        string[] imgName = sprites[x].name.Split(splitIdentifier, System.StringSplitOptions.None);
        imageNameText.text = imgName[0];

        DOTween.KillAll();
        var newPos = new Vector2(-canvas.rect.width, 0);
        r1.transform.DOLocalMove(newPos, 1);
        // On completion, child 2 moves to the front of the order, as in OldNext, and moving is
        // cleared.
        r2.transform.DOLocalMove(Vector2.zero, 1).OnComplete(() =>
        {
            transform.GetChild(2).SetSiblingIndex(0);
            moving = false;
        });
    }
}
